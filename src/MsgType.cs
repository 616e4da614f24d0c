/*
 * Gives each message kind a fixed number from 1 to 54, with no gaps or repeats.
 */
namespace GungeonOnline {
    /// <summary>
    /// Backed by byte, so every value fits in one byte; zero has no name, so default(MsgType)
    /// matches no member.
    /// </summary>
    public enum MsgType : byte {
        Hello = 1, Ping = 2, Pong = 3, PlayerState = 4, Bye = 5,
        LevelLoad = 6, ReturnToFoyer = 7, Shot = 8, EndRun = 9, PlayerDied = 10,
        Revive = 11, TeamWiped = 12, Rules = 13,
        EnemyDamage = 14, EnemyDied = 15, EnemyStates = 16, PullGhost = 17, Throw = 18,
        PetStart = 19, PetStop = 20, Blank = 21, RoomCleared = 22, Paused = 23,
        Break = 24, TableFlip = 25, TablePositions = 26, Kick = 27,
        Progress = 28, ChestOpened = 29, HitInRoom = 30,
        GunDropped = 31, GunTaken = 32, ShopItemGone = 33, Wallet = 34, LoopState = 35,
        Orbitals = 36, Inventory = 37, InventoryRequest = 38, InventoryRestore = 39,
        RejoinOffer = 40, FloorPrint = 41, Reload = 42, Courses = 43, Beams = 44, AtExit = 45,
        ModSettings = 46, Roster = 47, RestartRequest = 48, WalletState = 49,
        /// <summary>
        /// Values are explicit, so reordering lines keeps each member's number; the next free value
        /// is 55.
        /// </summary>
        AttackStart = 50,
        LoopStart = 51,
        Companions = 52,
        Motion = 53,
        EnemyEffect = 54,
    }
}
