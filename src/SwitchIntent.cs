namespace BagOfHolding
{
    /// <summary>
    /// The item switch a player asked for while an exchanged item was held. BagHands gives the
    /// pulled item back first, then replays the switch.
    /// </summary>
    internal enum SwitchIntent
    {
        /// <summary>Nothing to replay.</summary>
        None,
        /// <summary>The utility slot key.</summary>
        UtilitySlot,
        /// <summary>Scrolling forward through the slots.</summary>
        ScrollForward,
        /// <summary>Scrolling back through the slots.</summary>
        StepDown,
        /// <summary>An upward scroll, which the game takes as forward.</summary>
        StepUp = ScrollForward,
    }
}
