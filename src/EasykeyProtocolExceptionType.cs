/*
 * Categories of protocol error, such as a wrong start byte or an echo mismatch.
 */
namespace OBRELIA.Easykey.Hybrid
{
    public enum EasykeyProtocolExceptionType
    {
        StartByteWrong,
        UnexpectedCommand,
        EchoMismatch,
        InvalidCs2,
        MissingParts,
    }
}
