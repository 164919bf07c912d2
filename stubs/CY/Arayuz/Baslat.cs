// CY platformunun yerine geçen kısım (stand-in): başlatma — kabuk, ekran görüntüleri ya da başsız senaryo sınaması.
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>"--sinama" → senaryolar (WPF'siz); "--ekranlar klasör" → Kabuk.Ekranlar; argümansız → Kabuk.Ac.
/// WPF türleri yalnız ayrı yöntemlerden anılır, böylece başsız yol onları hiç yüklemez.</summary>
public static class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        args ??= Array.Empty<string>();
        if (args.Length > 0 && args[0] == "--sinama") return Sinama(sektor);
        if (args.Length > 0 && args[0] == "--ekranlar")
            return EkranlariCiz(sektor, args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "ekranlar"));
        return KabukAc(sektor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int KabukAc(ArayuzSektoru sektor) => Kabuk.Ac(sektor);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int EkranlariCiz(ArayuzSektoru sektor, string klasor) => Kabuk.Ekranlar(sektor, klasor);

    /// <summary>Her d.Test'i taze bir demo firmasında koşar, sonucu yazar; kalan senaryo sayısını döner.</summary>
    static int Sinama(ArayuzSektoru sektor)
    {
        try { Console.OutputEncoding = Encoding.UTF8; } catch (IOException) { }
        var d = new Davranis();
        sektor.Davranislar(d);
        int kalan = 0;
        foreach (var (ad, fn) in d.Testler)
        {
            try
            {
                fn(SinamaUygulamasi(sektor));
                Console.WriteLine("GEÇTİ  " + ad);
            }
            catch (Exception e)
            {
                kalan++;
                var neden = e is Hata ? e.Message
                    : e.GetType().Name + ": " + e.Message + (e.TargetSite == null ? "" : " (" + e.TargetSite.DeclaringType?.Name + "." + e.TargetSite.Name + ")");
                Console.WriteLine("KALDI  " + ad + ": " + neden);
            }
        }
        Console.WriteLine($"{d.Testler.Count} senaryo: {d.Testler.Count - kalan} geçti, {kalan} kaldı.");
        return kalan;
    }

    /// <summary>Bellekte yeni firma: sektörün davranışları, firma adı, oturumu açık bir yönetici ve demo verisi.</summary>
    public static Uygulama SinamaUygulamasi(ArayuzSektoru sektor)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        var app = Uygulama.Ac(":memory:", d, sektor.GetType().Assembly);
        app.AyarYaz("firma_adi", sektor.DemoFirmaAdi);
        var parola = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));
        app.OturumAc(app.KullaniciOlustur("Yönetici", "yonetici@firma.local", parola, "yonetici", null, null));
        foreach (var fn in d.Demolar) fn(app);
        return app;
    }
}
