/*
 * Passes a new GaleriKarSektoru and the command-line arguments to Baslat.Calistir, whose result
 * becomes the process exit code.
 */
using System;
using CY.Arayuz;

namespace GaleriKar
{
    // Galeriye giriş noktası.
    public static class Giris
    {
        [STAThread]
        public static int Main(string[] args)
        {
            return Baslat.Calistir(new GaleriKarSektoru(), args);
        }
    }
}
