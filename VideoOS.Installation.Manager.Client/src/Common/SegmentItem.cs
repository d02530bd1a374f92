/*
 * Holds a segment's type, text and integer value, with no behavior.
 */
namespace VideoOS.Installation.Manager.Client.Common;

public class SegmentItem
{
    public SegmentType Type { get; set; }
    public string Text { get; set; }
    public int Value { get; set; }
}
