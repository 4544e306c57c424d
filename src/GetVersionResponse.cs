/*
 * Holds a module's type and version bytes and derives two forms from them. One is a label, such as
 * "SL2-05" for type 0x32 and version 0x05. The other is the number type * 256 + version, here
 * 0x3205 or 12805.
 */
using System.Globalization;

namespace OBRELIA.Easykey.Hybrid
{
    public struct GetVersionResponse
    {
        public byte ModuleType { get; set; }
        public byte ModuleVersion { get; set; }

        public string ReadableModuleTypeVersion
        {
            get
            {
                string type;
                switch (ModuleType)
                {
                    case 0x31:
                        type = "SL";
                        break;
                    case 0x32:
                        type = "SL2";
                        break;
                    default:
                        // Any other type is shown as the single character whose code is the type
                        // byte.
                        type = ((char) ModuleType).ToString(CultureInfo.InvariantCulture);
                        break;
                }
                return string.Format("{0}-{1:X2}", type, ModuleVersion);
            }
        }

        public int MekmTypeVersion
        {
            get { return ModuleType * 0x100 + ModuleVersion; }
        }
    }
}
