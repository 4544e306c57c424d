// Connects to a module over TCP and prints what identifies it.
// Usage: dotnet run --project example -- HOST PORT
using System;
using System.Net.Sockets;
using OBRELIA.Easykey.Hybrid;

var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
socket.Connect(args[0], int.Parse(args[1]));
using var connection = new HybridConnection(socket);
connection.EasykeyInit();
Console.WriteLine($"Version: {connection.ReadableVersion}");
Console.WriteLine($"Module address: {connection.ModuleAddress:X4}");
Console.WriteLine($"Status: {connection.GetExtendedModuleStatus()}");
Console.WriteLine($"Clock: {connection.ReadClock():yyyy-MM-dd HH:mm:ss}");
