// CY platformunun yerine geçen kısım (stand-in): belge yazıcı — belgenin bloklarını toplar, PDF'i DisaAktar çizer.
// WPF türü kullanılmaz.
namespace CY.Belge;

/// Paragraf hizası. Iki: iki yana yaslı.
public enum Hiza { Sol, Orta, Sag, Iki }

/// İmza satırı: üstte başlık, çizginin altında ad.
public sealed record Imza(string Baslik, string Ad);

/// Belgeyi oluşturan bloklar (metinler `**kalın**` biçimini ve BelgeBicim.Kacis kaçışlarını taşır).
public abstract record BelgeOgesi;
public sealed record KutuOgesi(string Baslik, BelgeYazici Icerik) : BelgeOgesi;
public sealed record IkiSutunOgesi(BelgeYazici Sol, BelgeYazici Sag) : BelgeOgesi;
public sealed record TanimOgesi(IReadOnlyList<(string Etiket, string Deger)> Satirlar) : BelgeOgesi;
public sealed record TabloOgesi(IReadOnlyList<string> Basliklar, IReadOnlyList<IReadOnlyList<string>> Satirlar,
    ISet<int> SagHizali, IReadOnlyList<string> Toplam) : BelgeOgesi;
public sealed record ToplamOgesi(IReadOnlyList<(string Etiket, string Deger)> Satirlar) : BelgeOgesi;
public sealed record ParagrafOgesi(string Metin, Hiza Hiza) : BelgeOgesi;
public sealed record NotOgesi(string Metin) : BelgeOgesi;
public sealed record ImzaOgesi(IReadOnlyList<Imza> Imzalar) : BelgeOgesi;

public sealed class BelgeYazici
{
    public string Firma { get; set; }
    public string Baslik { get; set; }
    public string AltBaslik { get; set; }
    public string BelgeNo { get; set; }
    public DateTime? Tarih { get; set; }
    public List<BelgeOgesi> Ogeler { get; } = new();

    public BelgeYazici Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        var ic = new BelgeYazici();
        icerik?.Invoke(ic);
        Ogeler.Add(new KutuOgesi(baslik, ic));
        return this;
    }

    public BelgeYazici IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        var s = new BelgeYazici();
        var g = new BelgeYazici();
        sol?.Invoke(s);
        sag?.Invoke(g);
        Ogeler.Add(new IkiSutunOgesi(s, g));
        return this;
    }

    public BelgeYazici TanimTablosu(params (string Etiket, string Deger)[] satirlar)
    {
        Ogeler.Add(new TanimOgesi(satirlar.ToList()));
        return this;
    }

    public BelgeYazici Tablo(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IEnumerable<int> sagHizali = null, IReadOnlyList<string> toplam = null)
    {
        Ogeler.Add(new TabloOgesi(basliklar.ToList(), satirlar.ToList(),
            new HashSet<int>(sagHizali ?? Array.Empty<int>()), toplam));
        return this;
    }

    public BelgeYazici Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar)
    {
        Ogeler.Add(new ToplamOgesi(satirlar.ToList()));
        return this;
    }

    public BelgeYazici Paragraf(string metin, Hiza hiza = Hiza.Sol)
    {
        Ogeler.Add(new ParagrafOgesi(metin ?? string.Empty, hiza));
        return this;
    }

    public BelgeYazici Not(string metin)
    {
        Ogeler.Add(new NotOgesi(metin ?? string.Empty));
        return this;
    }

    public BelgeYazici Imzalar(params Imza[] imzalar)
    {
        Ogeler.Add(new ImzaOgesi(imzalar));
        return this;
    }
}

/// Belge metni biçimi: `**kalın**`; `\` ile kaçış.
public static class BelgeBicim
{
    /// Kullanıcı metnini biçimden arındırır: `\` ve `*` kaçışlanır.
    public static string Kacis(string metin)
    {
        if (string.IsNullOrEmpty(metin)) return string.Empty;
        return metin.Replace("\\", "\\\\").Replace("*", "\\*");
    }

    /// Metni (parça, kalın mı) dizisine çözer.
    public static List<(string Metin, bool Kalin)> Coz(string metin)
    {
        var sonuc = new List<(string, bool)>();
        var sb = new System.Text.StringBuilder();
        bool kalin = false;
        metin ??= string.Empty;
        for (int i = 0; i < metin.Length; i++)
        {
            char c = metin[i];
            if (c == '\\' && i + 1 < metin.Length) { sb.Append(metin[++i]); continue; }
            if (c == '*' && i + 1 < metin.Length && metin[i + 1] == '*')
            {
                if (sb.Length > 0) { sonuc.Add((sb.ToString(), kalin)); sb.Clear(); }
                kalin = !kalin;
                i++;
                continue;
            }
            sb.Append(c);
        }
        if (sb.Length > 0) sonuc.Add((sb.ToString(), kalin));
        return sonuc;
    }

    /// Biçimsiz düz metin.
    public static string Duz(string metin) => string.Concat(Coz(metin).Select(p => p.Metin));
}
