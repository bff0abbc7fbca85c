namespace AdminIN
{
    internal static class Busy
    {
        // SHQueryUserNotificationState, so a heartbeat never pops a balloon
        // over a game or a slideshow.
        public static bool Now()
        {
            int state;
            try
            {
                if (Native.SHQueryUserNotificationState(out state) != 0) return false;
            }
            catch { return false; }
            return state == Native.QUNS_BUSY
                || state == Native.QUNS_RUNNING_D3D_FULL_SCREEN
                || state == Native.QUNS_PRESENTATION_MODE;
        }
    }
}
