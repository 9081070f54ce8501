namespace LoggingMod
{
    /// <summary>
    /// The mod's settings, read from loggingmod.json in the mod config folder.
    /// </summary>
    public class LoggingConfig
    {
        /// <summary>The settings in force: the defaults until a config is loaded. Never null.</summary>
        public static LoggingConfig Current { get; set; } = new LoggingConfig();

        /// <summary>Share of a trunk's logs given back when they are taken out of it.</summary>
        public float LogRecoveryRate { get; set; } = 1.0f;

        /// <summary>A felled tree with fewer logs than this keeps its normal drops.</summary>
        public int MinLogsForTrunk { get; set; } = 4;

        /// <summary>Logs held by one trunk; a larger tree gives several trunks.</summary>
        public int MaxLogsPerTrunk { get; set; } = 12;
    }
}
