/*
 * Defines two option sets: a color filter style and a tonemapping curve.
 */
namespace CineLab
{
    #region Enums
    public enum FilterChoice
    {
        /// <summary>
        /// Value zero, so default.
        /// </summary>
        Original,
        Cinematic,
        Vintage,
        ColdSteel,
        Noir,
        GoldenHour
    }
    public enum TonemapChoice
    {
        GameDefault,
        Neutral,
        ACES
    }
    #endregion
}
