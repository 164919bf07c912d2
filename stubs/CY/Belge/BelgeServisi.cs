// CY platformunun yerine geçen kısım (stand-in): belge servisi — firma başlıklı yazıcı ve kayıtlı belgelerin üretimi.
// WPF türü kullanılmaz.
using CY.Veri;

namespace CY.Belge;

public static class BelgeServisi
{
    /// Firma başlıklı (ayar `firma_adi`) boş bir belge.
    public static BelgeYazici Yazici(Uygulama app, string baslik, string altBaslik = null, string belgeNo = null,
        DateTime? tarih = null)
        => new()
        {
            Firma = app.Ayar("firma_adi"),
            Baslik = baslik,
            AltBaslik = altBaslik,
            BelgeNo = belgeNo,
            Tarih = tarih,
        };

    /// Başlıklı, sağa yaslı sütunlu, isteğe bağlı toplam satırlı tablo.
    public static void TabloYaz(BelgeYazici b, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IEnumerable<int> sagHizali = null, IReadOnlyList<string> toplam = null)
        => b.Tablo(basliklar, satirlar, sagHizali, toplam);

    /// Kayıtlı belgeyi (d.BelgeYaz) kayıt için üretir: başlık şemadaki belge başlığı, alt başlık kaydın görünen adı;
    /// belge koşulu (d.BelgeKosulu) tutmuyorsa Hata. PDF yolunu döndürür.
    public static string Belge(Uygulama app, string belgeAdi, Kayit kayit)
    {
        if (!app.Davranis.BelgeYazanlar.TryGetValue(belgeAdi, out var yaz))
            throw new Hata("Belge tanımlı değil: " + belgeAdi);
        app.Sema.Belgeler.TryGetValue(belgeAdi, out var tanim);
        if (app.Davranis.BelgeKosullari.TryGetValue(belgeAdi, out var kosul) && !kosul(kayit, app))
            throw new Hata((tanim?.Baslik ?? belgeAdi) + " bu kayıt için üretilemez.");
        string varlik = tanim?.Varlik;
        var b = Yazici(app, tanim?.Baslik ?? belgeAdi,
            varlik != null ? app.GorunumAdi(varlik, kayit) : null, null, Saat.Bugun);
        yaz(b, kayit, app);
        return DisaAktar.Pdf(app, b, belgeAdi + "-" + kayit.Id);
    }
}
