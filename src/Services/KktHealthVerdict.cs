/*
 * Pairs a health level with its issues; LevelCode maps anything not Warning or Critical to "ok".
 */
namespace EvvoDex.Services;

public sealed record KktHealthVerdict(KktHealthLevel Level, IReadOnlyList<string> Issues)
{
    public string LevelCode => Level switch
    {
        KktHealthLevel.Warning => "warn",
        KktHealthLevel.Critical => "crit",
        _ => "ok",
    };
}
