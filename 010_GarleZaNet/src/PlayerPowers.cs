/*
 * Defines the catalogue of powers one player can use on another player's craft. Each power has a
 * kind string. Each entry in the ordered list `All` pairs that kind with a marked label, an icon
 * name, a description, a menu group, a destructive flag, whether an everyone variant exists,
 * whether a craft is needed, and the label for the everyone variant. The menu shows the entries in
 * list order, and entries of the same group sit next to each other. `Find` maps a kind string back
 * to its entry by scanning the list. `GroupLabel` supplies the heading shown above each group.
 */
using System.Collections.Generic;

namespace GarleZa.Net
{
    /// <summary>
    /// The powers one player can use on another player's craft, with their menu wording and grouping.
    /// </summary>
    public static class PlayerPowers
    {
        // Power kinds.
        public const string Summon = "summon";
        /// <summary>
        /// `Find` matches these strings with ordinal, case-sensitive string equality, so each value
        /// must equal the `Kind` given to its entry in `All` exactly.
        /// </summary>
        public const string TeleportTo = "teleport_to";
        public const string DeepSpace = "deep_space";
        public const string EarthCore = "earth_core";
        /// <summary>
        /// Castaway sits in the `Move` group but is flagged destructive, unlike the other movement
        /// powers.
        /// </summary>
        public const string Castaway = "castaway";
        public const string FillFuel = "fill_fuel";
        /// <summary>
        /// Fuel thief is the counterpart of refuel and sits in the same `Craft` group. It is not
        /// flagged destructive.
        /// </summary>
        public const string DrainFuel = "drain_fuel";
        public const string Stage = "stage";
        public const string Spin = "spin";
        public const string Eva = "eva";
        public const string Solid = "solid";
        public const string Paint = "paint";
        /// <summary>
        /// Copy rocket is one of the two entries whose everyone variant is switched off, and its
        /// everyone label is null to match. It acts on the caller's own rocket rather than the
        /// target's.
        /// </summary>
        public const string CopyRocket = "copy_rocket";
        /// <summary>
        /// The freeze entry has `Everyone` set, with "FREEZE ALL" as its everyone label.
        /// </summary>
        public const string Freeze = "freeze";
        public const string Unfreeze = "unfreeze";
        /// <summary>
        /// Meteor, strike and blow up are the destructive entries of the `Mischief` group.
        /// </summary>
        public const string Meteor = "meteor";
        public const string Strike = "strike";
        public const string BlowUp = "blowup";
        /// <summary>
        /// Kick and ban are the only entries with `NeedsCraft` false, so they apply to a player
        /// whether or not that player has a craft.
        /// </summary>
        public const string Kick = "kick";
        /// <summary>
        /// Ban is the other entry without an everyone variant, so a ban is always aimed at a single
        /// player.
        /// </summary>
        public const string Ban = "ban";

        /// <summary>
        /// Every shipping power in display order, grouped the same way the menu groups them.
        /// </summary>
        public static readonly IReadOnlyList<PlayerPower> All = new[]
        {
            new PlayerPower(Summon, Loc.Mark("SUMMON"), "magnet",
                Loc.Mark("Pull their craft right beside yours."),
                PowerGroup.Move, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("SUMMON EVERYONE")),
            new PlayerPower(TeleportTo, Loc.Mark("SEND TO…"), "map-pin",
                Loc.Mark("Send their craft to a launch site or an orbit you pick."),
                PowerGroup.Move, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("SEND EVERYONE TO…")),
            new PlayerPower(DeepSpace, Loc.Mark("DEEP SPACE"), "orbit",
                Loc.Mark("Fling their craft far past the last world of the system, drifting."),
                PowerGroup.Move, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("EVERYONE TO DEEP SPACE")),
            new PlayerPower(EarthCore, Loc.Mark("EARTH'S CORE"), "earth",
                Loc.Mark("Drop their craft at the center of Earth."),
                PowerGroup.Move, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("EVERYONE TO THE CORE")),
            new PlayerPower(Castaway, Loc.Mark("CASTAWAY"), "user",
                Loc.Mark("Take their rocket away and leave them as an astronaut on a random world."),
                PowerGroup.Move, Destructive: true, Everyone: true, NeedsCraft: true, Loc.Mark("CASTAWAY EVERYONE")),
            new PlayerPower(FillFuel, Loc.Mark("REFUEL"), "fuel",
                Loc.Mark("Fill every tank on their craft."),
                PowerGroup.Craft, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("REFUEL EVERYONE")),
            new PlayerPower(DrainFuel, Loc.Mark("FUEL THIEF"), "droplet",
                Loc.Mark("Empty every tank on their craft."),
                PowerGroup.Craft, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("DRAIN EVERYONE")),
            new PlayerPower(Stage, Loc.Mark("FIRE STAGE"), "chevrons-up",
                Loc.Mark("Fire their next stage for them."),
                PowerGroup.Craft, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("STAGE EVERYONE")),
            new PlayerPower(Spin, Loc.Mark("SPIN CYCLE"), "rotate-cw",
                Loc.Mark("Set their craft spinning hard. Their reaction wheels have to fight it off."),
                PowerGroup.Craft, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("SPIN EVERYONE")),
            new PlayerPower(Eva, Loc.Mark("FORCE EVA"), "log-out",
                Loc.Mark("Push one of their astronauts out of the capsule. They keep flying the rocket."),
                PowerGroup.Craft, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("EVA EVERYONE")),
            new PlayerPower(Solid, Loc.Mark("MAKE SOLID"), "shield",
                Loc.Mark("Switch off their safe zone, as if they had done it themselves."),
                PowerGroup.Craft, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("EVERYONE SOLID")),
            new PlayerPower(Paint, Loc.Mark("REPAINT"), "paint-bucket",
                Loc.Mark("Give their rocket a new color scheme."),
                PowerGroup.Craft, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("REPAINT EVERYONE")),
            new PlayerPower(CopyRocket, Loc.Mark("COPY ROCKET"), "copy",
                Loc.Mark("Replace your own rocket with a copy of theirs, where you are. They are not touched."),
                PowerGroup.Craft, Destructive: false, Everyone: false, NeedsCraft: true, EveryoneLabel: null),
            new PlayerPower(Freeze, Loc.Mark("FREEZE"), "snowflake",
                Loc.Mark("Stop their craft where it is, engines and all. They cannot undo it."),
                PowerGroup.Mischief, Destructive: false, Everyone: true, NeedsCraft: true, Loc.Mark("FREEZE ALL")),
            new PlayerPower(Meteor, Loc.Mark("METEOR"), "flame",
                Loc.Mark("Drop a rock on their craft from above."),
                PowerGroup.Mischief, Destructive: true, Everyone: true, NeedsCraft: true, Loc.Mark("METEOR SHOWER")),
            new PlayerPower(Strike, Loc.Mark("ORBITAL STRIKE"), "crosshair",
                Loc.Mark("A target over their craft, five seconds, then a beam from orbit. Nothing survives it."),
                PowerGroup.Mischief, Destructive: true, Everyone: true, NeedsCraft: true, Loc.Mark("STRIKE EVERYONE")),
            new PlayerPower(BlowUp, Loc.Mark("BLOW UP"), "bomb",
                Loc.Mark("Destroy their craft on the spot. They are told who did it."),
                PowerGroup.Mischief, Destructive: true, Everyone: true, NeedsCraft: true, Loc.Mark("BLOW UP EVERYONE")),
            new PlayerPower(Kick, Loc.Mark("KICK"), "user-x",
                Loc.Mark("Remove them from this world. They may rejoin."),
                PowerGroup.Moderate, Destructive: true, Everyone: true, NeedsCraft: false, Loc.Mark("KICK EVERYONE")),
            new PlayerPower(Ban, Loc.Mark("BAN"), "shield-ban",
                Loc.Mark("Remove them and refuse them from now on."),
                PowerGroup.Moderate, Destructive: true, Everyone: false, NeedsCraft: false, EveryoneLabel: null),
        };

        /// <summary>Resolve a power by kind, or null if this build does not ship the kind.</summary>
        public static PlayerPower Find(string kind)
        {
            // Linear scan over the 19 entries of `All` in display order. Each kind appears in only
            // one entry, so the first match is the only match.
            foreach (var power in All)
            {
                // Compares by string equality. For a null kind, every comparison is false, so the
                // loop finishes and the method returns null.
                if (power.Kind == kind)
                {
                    return power;
                }
            }

            // Reached when no entry carries the kind, for example a kind string that a newer peer
            // sends but that this list does not contain.
            return null;
        }

        /// <summary>The menu heading above each group.</summary>
        public static string GroupLabel(PowerGroup group)
        {
            // Maps each of the four groups used in `All` to its menu heading. The heading text is
            // produced on every call rather than stored.
            switch (group)
            {
                // Each case returns directly, so cases never fall through to the next heading.
                case PowerGroup.Move:
                    return Loc.T("MOVE");
                case PowerGroup.Craft:
                    return Loc.T("CRAFT");
                case PowerGroup.Mischief:
                    return Loc.T("MISCHIEF");
                // The default branch covers `PowerGroup.Moderate`. It also covers any other value
                // cast to `PowerGroup`, which therefore gets the "MODERATE" heading too.
                default:
                    return Loc.T("MODERATE");
            }
        }
    }
}
