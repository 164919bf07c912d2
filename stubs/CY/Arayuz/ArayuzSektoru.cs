// CY platformunun yerine geçen kısım (stand-in): sektör tanımı, marka, ekran senaryosu ve sayfa bağlamı (WPF'siz).
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Platforma takılan sektör: marka, giriş metinleri, davranışlar, ekran senaryoları.</summary>
public abstract class ArayuzSektoru
{
    public virtual string GirisBasligi => "";
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "Demo firma";
    public abstract Marka Marka { get; }

    /// <summary>Ekran görüntüsü alınacak senaryolar (demo firması üzerinde).</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => Enumerable.Empty<EkranSenaryosu>();

    public abstract void Davranislar(Davranis d);
}

public class Marka
{
    public string Ad { get; set; }
    public string AsciiAd { get; set; }
    public string UrunKodu { get; set; }
    public string Sektor { get; set; }
    public string Slogan { get; set; }
    /// <summary>"#9f1239" biçiminde ana renk.</summary>
    public string Renk { get; set; }
    public string Ikon { get; set; }
    public string Surum { get; set; }
    /// <summary>"ikon|metin" maddeleri.</summary>
    public string[] GirisMaddeleri { get; set; } = Array.Empty<string>();
}

/// <summary>Hedef: "s:sayfa-adi" (parametreli sayfa) ya da "v:varlik" (parametre = kayıt id).</summary>
public class EkranSenaryosu
{
    public EkranSenaryosu(string ad, string hedef, object parametre)
    {
        Ad = ad;
        Hedef = hedef;
        Parametre = parametre;
    }

    public string Ad { get; }
    public string Hedef { get; }
    public object Parametre { get; }
}

/// <summary>Bir sayfanın parametreleri ve kabukla bağı.</summary>
public class SayfaBaglami
{
    /// <summary>Parametreler anonim nesneden ya da sözlükten; değerler metne çevrilir.</summary>
    public SayfaBaglami(object parametreler = null)
    {
        foreach (var e in Cevir.Ciftler(parametreler)) Parametreler[e.Key] = Metin(e.Value);
    }

    static string Metin(object v) => v == null ? null : Cevir.Metin(v);

    /// <summary>Sayfa parametreleri metin olarak (kabuk bunları gezinme geçmişinde saklar).</summary>
    public Dictionary<string, string> Parametreler { get; } = new();

    /// <summary>Sayfanın bir sonraki çizimine taşıdığı nesne (ör. hesap sonucu).</summary>
    public object Ek { get; set; }

    /// <summary>Kabuğun verdiği yeniden çizim; başsız çalışmada null.</summary>
    public Action YenileIstegi { get; set; }

    public object Al(string ad, object varsayilan = null) =>
        Parametreler.TryGetValue(ad, out var v) && v != null ? v : varsayilan;

    /// <summary>Sayfayı parametreleriyle yeniden çizdirir.</summary>
    public void Yenile() => YenileIstegi?.Invoke();
}
