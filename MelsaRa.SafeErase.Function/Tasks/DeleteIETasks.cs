namespace MelsaRa.SafeErase.Function.Tasks
{
    // The Internet Explorer tasks of the catalogue (SupportedPrograms_v2.xml): the erase of their files is
    // followed by a cleanup of the IE web cache database for the same ids.

    public static class DeleteIEHistoryTask
    {
        public const string IdString = "2D0D1BFE-C455-4121-BA6E-2952B1058BFD";
    }

    public static class DeleteIEDownloadsTask
    {
        public const string IdString = "63EA8571-6C76-4098-B191-0B083A2CABD5";
    }

    public static class DeleteIEPasswordsTask
    {
        public const string IdString = "B8725695-C66A-4757-B736-DFBADE9218B3";
    }

    public static class DeleteIECookiesTask
    {
        public const string IdString = "FAB95939-F327-458D-B55A-1D7C6B71BAF0";
    }

    public static class DeleteIETempFilesTask
    {
        public const string IdString = "6160465C-11AC-4D9E-82DD-B2691B3C3215";
    }
}
