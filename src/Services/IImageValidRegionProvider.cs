namespace teltetro.Services
{
    /// <summary>
    /// Per-pixel mask indexed by row and then column; a true entry marks that pixel as invalid.
    /// </summary>
    public interface IImageValidRegionProvider
    {
        /// <summary>
        /// true = region is invalid, false = false is valid
        /// </summary>
        bool[,] InvalidRegionByRowAndColumn { get; set; }

        /// <summary>
        /// sets the valid region data do null. so it is not used
        /// </summary>
        void ResetInvalidRegionData();
    }
}
