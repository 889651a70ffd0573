namespace DRAVOLIN.Memory
{
    /// <summary>
    /// Byte values of carriage return and line feed, written by WriteDoubleNewLineToMain.
    /// </summary>
    public static class Ascii
    {
        public const byte CR = 13;
        public const byte LF = 10;
    }
}
