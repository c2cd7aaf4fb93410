namespace MelsaRa.Shared.Lib.Base.Logging
{
    /// <summary>
    /// The process-wide log of the libraries. Null means no log: every caller writes through <c>Internals.Log?.X</c>.
    /// </summary>
    public static class Internals
    {
        public static Log Log { get; set; }
    }
}
