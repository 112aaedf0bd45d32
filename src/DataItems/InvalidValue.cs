namespace AIDesktopTools.DataItems
{
    public class InvalidValue
    {
        // INT 类型的无效值
        public const int INT = -999999;

        // LONG 类型的无效值
        public const int LONG = -999999;

        // FLOAT 类型的无效值
        public const float FLOAT = -1000000;

        // DOUBLE 类型的无效值
        public const double DOUBLE = -1000000;

        // STRING 类型的无效值
        public const string String = "";
    }
}
