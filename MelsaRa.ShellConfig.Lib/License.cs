namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The BlueCon licence check. A BlueCon licence is validated by the licence client library, which is not part of this
    /// repository; without it no licence is accepted: <see cref="IsLicensed"/> stays false.
    /// </summary>
    public class License : Base
    {
        public bool IsLicensed { get; private set; }

        public override void Scan()
        {
            IsLicensed = false;
            Diagnostics.Report(Diagnostics.Severity.Warning, nameof(License), "No licence client: the BlueCon licence cannot be validated");
            _onFinished?.Invoke();
        }
    }
}
