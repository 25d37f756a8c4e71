/*
 * Immutable record of init-only settings: feed per minute, power, pierce seconds and a number,
 * each with a default.
 */
namespace PelmeTix.Dxf;

public sealed record GCodeTechnology
{
    public double FeedMmPerMin
    {
        get;
        init;
    } = 3000;

    public double Power
    {
        get;
        init;
    } = 1000;

    public double PierceSeconds
    {
        get;
        init;
    } = 0.5;

    public int Number
    {
        get;
        init;
    } = 1;
}
