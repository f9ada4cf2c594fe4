/*
 * Gives remote control commands and control-bar keys fixed string names and groups them into
 * arrays. The arrays overlap: PeerAllChars is a subset of All, WebExtra is a subset of PeerOnly,
 * and the two team commands appear only in Team.
 */
namespace CyvoBex.Licensing;

/// <summary>Tên các lệnh điều khiển từ xa.</summary>
public static class RemoteCommandNames
{
    public const string FarmStart = "farm.start";
    public const string Stop = "stop";
    public const string Quit = "quit";
    public const string TrainGo = "train.go";
    public const string TrainSet = "train.set";
    public const string MineStart = "mine.start";
    public const string HerbStart = "herb.start";
    public const string PlantStart = "plant.start";
    public const string FishStart = "fish.start";
    public const string SkillStop = "skill.stop";
    public const string MerchantStart = "merchant.start";
    public const string MerchantStop = "merchant.stop";
    public const string Logs = "logs";
    public const string ConfigApply = "config.apply";

    public const string HotkeyRun = "hotkey.run";
    public const string BarSet = "bar.set";
    public const string GomItems = "gom.items";
    public const string GomGold = "gom.gold";
    public const string ActivityStart = "activity.start";
    public const string ActivityStop = "activity.stop";
    public const string LoginStart = "login.start";
    public const string LoginStop = "login.stop";
    public const string TeamRedo = "team.redo";
    public const string TeamAbandon = "team.abandon";

    /// <summary>
    /// Holds fourteen names. The eight PeerOnly names and both team names are left out, so checking
    /// membership in All alone does not cover them.
    /// </summary>
    public static readonly string[] All =
    {
        FarmStart, Stop, Quit, TrainGo, TrainSet, MineStart, HerbStart, PlantStart, FishStart,
        SkillStop, MerchantStart, MerchantStop, Logs, ConfigApply,
    };
    /// <summary>
    /// Holds eight names, none of which are in All.
    /// </summary>
    public static readonly string[] PeerOnly =
    {
        HotkeyRun, BarSet, GomItems, GomGold, ActivityStart, ActivityStop, LoginStart, LoginStop,
    };
    /// <summary>
    /// Is PeerOnly without HotkeyRun and BarSet, giving six names.
    /// </summary>
    public static readonly string[] WebExtra = { GomItems, GomGold, ActivityStart, ActivityStop, LoginStart, LoginStop };
    /// <summary>
    /// Holds seven names, and each of them is also in All.
    /// </summary>
    public static readonly string[] PeerAllChars = { MineStart, HerbStart, PlantStart, FishStart, SkillStop, MerchantStart, MerchantStop };
    /// <summary>
    /// TeamRedo and TeamAbandon are listed in no other array.
    /// </summary>
    public static readonly string[] Team = { TeamRedo, TeamAbandon };
}

/// <summary>Tên các khóa của thanh điều khiển.</summary>
public static class RemoteBarKeys
{
    public const string Pause = "pause";
    public const string Skill = "skill";
    public const string Loot = "loot";
    public const string Chest = "chest";
    public const string Pk = "pk";
    public const string KeyAttack = "keyattack";
    public const string Follow = "follow";

    /// <summary>
    /// Lists each of the seven bar-key constants once.
    /// </summary>
    public static readonly string[] All = { Pause, Skill, Loot, Chest, Pk, KeyAttack, Follow };
}
