using System.Media;

namespace EltaTo
{
    public static class AudioService
    {
        /// <summary>The 08:30 day-shift chime: the Windows notification sound.</summary>
        public static void PlayShiftDayChime()
        {
            SystemSounds.Asterisk.Play();
        }
    }
}
