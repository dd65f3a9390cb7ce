/*
 * Shared enums, one constant and one plain struct for the game layer, with no logic or state of
 * their own. Members without explicit values are numbered from zero in declared order. So a
 * default or zeroed field of each enum holds its first member, such as None, Closed, Hidden, Off
 * or Solo.
 */
namespace Conflux.Game
{
    public enum Callout
    {
        Label,
        Prompt,
        VoteCard,
    }

    public enum ClearBeat
    {
        Doors,
        Service,
        Pay,
    }

    public enum CosmeticSlot
    {
        Cape,
        Hat,
        Staff,
    }

    public enum EnemyOutlineColour
    {
        Cream,
        White,
        Yellow,
        Cyan,
        Off,
    }

    /// <summary>
    /// Values are set by hand, and Medium is 3 and High is 4, above Full's 2. Comparing or sorting
    /// these as integers therefore does not follow the order they are listed in.
    /// </summary>
    public enum FlashLevel
    {
        Off = 0,
        Low = 1,
        Full = 2,
        Medium = 3,
        High = 4,
    }

    public enum FloatingTextVisibility
    {
        Off,
        Self,
        On,
    }

    public enum HubPromptKind
    {
        None,
        Pedestal,
        Rift,
        Beacon,
        Teleporter,
        Ledger,
        Waystone,
        Practice,
        Companions,
        Wardrobe,
    }

    public enum HubRole
    {
        Solo,
        Host,
        Guest,
    }

    public static class LookWire
    {
        /// <summary>
        /// 65535 is ushort.MaxValue, the largest value the type holds, kept apart to mean None.
        /// </summary>
        public const ushort None = 65535;
    }

    public enum MenuPage
    {
        Closed,
        Main,
        Settings,
        Controls,
        ConfirmAbandon,
        Title,
        ConfirmLeave,
    }

    public enum MobileGraphicsQuality
    {
        High,
        Balanced,
        BatterySaver,
    }

    public enum PracticeProp
    {
        None,
        Shrine,
        Pedestal,
        Lever,
        Spawner,
        Rack,
    }

    public enum PresenceScene
    {
        Hub,
        Run,
        Practice,
    }

    /// <summary>
    /// Public fields and no constructor: default(PresenceState) has Scene Hub, a null ClassName,
    /// and zero Floor, Room and PartySize.
    /// </summary>
    public struct PresenceState
    {
        public PresenceScene Scene;
        public string ClassName;
        public int Floor;
        public int Room;
        public int PartySize;
    }

    public enum RunArchiveUpload
    {
        None,
        Host,
        Claim,
    }

    public enum RunScreen
    {
        None,
        Tree,
        Shop,
        Rest,
        Summary,
        Spawner,
        Rack,
        Enlightenment,
        Cards,
        Bench,
    }

    public enum RunServiceFailure
    {
        None,
        Temporary,
        Permanent,
        NotYetUploaded,
    }

    public enum SceneMode
    {
        Run,
        Stress,
        Hub,
    }

    public enum ScreenInput
    {
        Tree,
        Interact,
        Cancel,
        RunOver,
        LeftRange,
        RoomChanged,
        SummaryClosed,
        Bench,
    }

    public enum Service
    {
        None,
        Shop,
        Rest,
        Spawner,
        Rack,
        Archmage,
    }

    /// <summary>
    /// Numbered like FlashLevel (Off 0, Low 1, Full 2, Medium 3, High 4), set explicitly so that
    /// moving a line keeps each value.
    /// </summary>
    public enum ShakeLevel
    {
        Off = 0,
        Low = 1,
        Full = 2,
        Medium = 3,
        High = 4,
    }

    public enum UiCue
    {
        None,
        Hover,
        Click,
        Confirm,
        Back,
        Refused,
        TreeHover,
        TreePlan,
    }

    public enum VoteMarkerState
    {
        Hidden,
        Waiting,
        Voting,
        NoClass,
    }

    public enum WindowMode
    {
        Fullscreen,
        Borderless,
        Windowed,
    }
}
