// CY platformunun yerine geçen kısım (stand-in): gezinme, kayıt işlemi sarmalayıcısı ve dış bağlantı.
// WPF türü anılmaz: kabuk (Kabuk.cs) açıkken eylemleri o bağlar; kabuksuz (--sinama, testler) çağrılar bir şey yapmaz.
using System.Diagnostics;
using CY.Veri;

namespace CY.Arayuz;

/// Kabuğun ekranları arasında gezinme.
public static class Gezgin
{
    internal static Action<string, long> AcEylemi;
    /// (varlık, id: null = yeni, varsayılanlar)
    internal static Action<string, long?, object> FormEylemi;
    internal static Action<string, object> SayfaEylemi;
    internal static Action<string, object> ListeEylemi;

    /// Kaydın görünümünü açar.
    public static void Ac(string varlik, long id) => AcEylemi?.Invoke(varlik, id);

    /// Yeni kayıt formu; varsayilan: anonim nesne ya da sözlük (alan → değer).
    public static void YeniKayit(string varlik, object varsayilan = null) => FormEylemi?.Invoke(varlik, null, varsayilan);

    /// Kayıtlı sayfa ya da rapor; parametre: anonim nesne ya da sözlük.
    public static void Sayfa(string ad, object parametre = null) => SayfaEylemi?.Invoke(ad, parametre);

    /// Varlık listesi; kosul: anonim nesne, sözlük ya da Kosul (alan → değer).
    public static void Liste(string varlik, object kosul = null) => ListeEylemi?.Invoke(varlik, kosul);
}

/// Kayıt işlemlerini kullanıcıya hata gösterecek biçimde çalıştırır ve açık görünümleri tazeler.
public static class KayitIslemleri
{
    /// Bir varlıkta değişiklik olduğunda (varlık, id; id 0 = birden çok/bilinmiyor).
    public static event Action<string, long> Duyuldu;

    /// İşlemi çalıştırır; Hata (DogrulamaHatasi dahil) kullanıcıya hata bildirimi olur ve false döner.
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
            return false;
        }
    }

    /// Açık görünümlere değişikliği duyurur (kabuk ilgili ekranı yeniden çizer).
    public static void Duyur(string varlik, long id = 0) => Duyuldu?.Invoke(varlik, id);
}

/// Dış bağlantılar (WhatsApp, e-posta, dosya).
public static class Ileti
{
    /// Bağlantıyı ya da dosyayı sistemin varsayılan uygulamasıyla açar.
    public static void Baglanti(string adres)
    {
        if (string.IsNullOrWhiteSpace(adres)) return;
        Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
    }
}
