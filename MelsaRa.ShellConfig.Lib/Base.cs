namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// One configuration area of the recovery environment (drivers, BitLocker, partitions, target Windows, network, screen ...).
    /// </summary>
    public abstract class Base
    {
        public delegate void OnFinished();

        /// <summary>Called at the end of <see cref="Scan"/>, e.g. to show the area's state.</summary>
        public OnFinished? _onFinished;

        /// <summary>Taken by the scans while they change a collection the UI binds to, and by data binding while it reads one.</summary>
        public static readonly object ScanCollectionLock = new object();

        /// <summary>Reads the area's state, then calls <see cref="_onFinished"/>.</summary>
        public abstract void Scan();

        /// <summary>Applies the area's automatic settings; true when the configuration changed (another pass is needed).</summary>
        public virtual bool Automate()
        {
            return false;
        }
    }
}
