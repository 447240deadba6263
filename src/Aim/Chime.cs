using System.Media;

namespace Aim
{
    /// <summary>The short sound of a completed goal.</summary>
    internal static class Chime
    {
        public static void Play()
        {
            SystemSounds.Asterisk.Play();
        }
    }
}
