namespace Hardware
{
    using CommonTypesParms;

    public partial class Focus
    {
        /// <summary>
        /// Moves to the saved position of the slot. Saved positions are par-focal relative, so
        /// adjParZ adds the lens offset back; curZPos ends at the target.
        /// </summary>
        private bool MovefocusSaved(stageMoveType typeMove, int slot, bool adjParZ)
        {
            return Movefocus(typeMove, savedZpos[slot], adjParZ);
        }
    }
}
