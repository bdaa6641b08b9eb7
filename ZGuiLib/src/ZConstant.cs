/*
 * Shared enums: button paint states, the four sides used for panel headers and drawer arrows, plus
 * data-type and number-format choices.
 */
namespace ZGuiLib
{
    public enum State
    {
        Enable,
        Disable,
        Down,
        Up,
        Normal,
    };

    public enum DirectionType
    {
        Top,
        Right,
        Bottom,
        Left,
    }

    public enum DataType
    {
        DTByte,
        DTWord,
        DTDowrd,
        DTString,
    };

    public enum FormatMode
    {
        AUTO,
        HEX8,
        HEX16,
    };
}
