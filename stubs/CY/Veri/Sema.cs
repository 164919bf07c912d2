// CY platformunun yerine geçen kısım (stand-in): sektör şemasının (*.sema.json) okunmuş hâli.
using System.Reflection;
using System.Text.Json;

namespace CY.Veri;

/// <summary>Varlıklar, alanlar, roller, sayfa/rapor/belge başlıkları.</summary>
public class Sema
{
    public Dictionary<string, string> Roller { get; } = new();
    public Dictionary<string, string> Sayfalar { get; } = new();
    public Dictionary<string, string> Raporlar { get; } = new();
    public Dictionary<string, BelgeTanimi> Belgeler { get; } = new();
    public Dictionary<string, VarlikTanimi> Varliklar { get; } = new();

    /// <summary>Derlemede adı ".sema.json" ile biten gömülü kaynağı okur.</summary>
    public static Sema Oku(Assembly kaynak)
    {
        var ad = kaynak.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".sema.json", StringComparison.OrdinalIgnoreCase))
                 ?? throw new Hata("Şema bulunamadı: " + kaynak.GetName().Name + " içinde *.sema.json gömülü kaynağı yok.");
        using var akis = kaynak.GetManifestResourceStream(ad)!;
        using var doc = JsonDocument.Parse(akis);
        var kok = doc.RootElement;
        var s = new Sema();
        Sozluk(kok, "roller", s.Roller);
        Sozluk(kok, "sayfalar", s.Sayfalar);
        Sozluk(kok, "raporlar", s.Raporlar);
        if (kok.TryGetProperty("belgeler", out var bel))
            foreach (var b in bel.EnumerateObject())
                s.Belgeler[b.Name] = new BelgeTanimi { Ad = b.Name, Varlik = Yazi(b.Value, "varlik"), Baslik = Yazi(b.Value, "baslik") ?? b.Name };
        if (kok.TryGetProperty("varliklar", out var vr))
            foreach (var v in vr.EnumerateObject())
            {
                var t = new VarlikTanimi
                {
                    Ad = v.Name, Baslik = Yazi(v.Value, "baslik") ?? v.Name, Tekil = Yazi(v.Value, "tekil") ?? Yazi(v.Value, "baslik") ?? v.Name,
                    Gorunum = Yazi(v.Value, "gorunum"), Sira = Yazi(v.Value, "sira")
                };
                Sozluk(v.Value, "izinler", t.Izinler);
                Alanlar(v.Value, t.Alanlar);
                if (v.Value.TryGetProperty("kalemler", out var k) && k.ValueKind == JsonValueKind.Object)
                {
                    t.Kalemler = new KalemTanimi { Baslik = Yazi(k, "baslik") ?? "Kalemler" };
                    Alanlar(k, t.Kalemler.Alanlar);
                }
                s.Varliklar[v.Name] = t;
            }
        return s;
    }

    static void Alanlar(JsonElement e, Dictionary<string, AlanTanimi> hedef)
    {
        if (!e.TryGetProperty("alanlar", out var al)) return;
        foreach (var a in al.EnumerateObject())
        {
            var t = new AlanTanimi
            {
                Ad = a.Name, Tur = Yazi(a.Value, "tur") ?? "metin", Etiket = Yazi(a.Value, "etiket") ?? a.Name,
                Zorunlu = Mantik(a.Value, "zorunlu"), Liste = Mantik(a.Value, "liste"), SaltOkunur = Mantik(a.Value, "salt_okunur"),
                Hedef = Yazi(a.Value, "hedef"), Onek = Yazi(a.Value, "onek"),
                Varsayilan = a.Value.TryGetProperty("varsayilan", out var vs) ? Deger(vs) : null
            };
            Sozluk(a.Value, "secenekler", t.Secenekler);
            hedef[a.Name] = t;
        }
    }

    static object Deger(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };

    static string Yazi(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static bool Mantik(JsonElement e, string ad) => e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.True;

    static void Sozluk(JsonElement e, string ad, Dictionary<string, string> hedef)
    {
        if (!e.TryGetProperty(ad, out var v) || v.ValueKind != JsonValueKind.Object) return;
        foreach (var p in v.EnumerateObject())
            hedef[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
    }
}

public class BelgeTanimi
{
    public string Ad { get; set; }
    public string Varlik { get; set; }
    public string Baslik { get; set; }
}

public class VarlikTanimi
{
    public string Ad { get; set; }
    public string Baslik { get; set; }
    public string Tekil { get; set; }
    /// <summary>Görünüm adı şablonu: "{plaka} {marka} {model}".</summary>
    public string Gorunum { get; set; }
    /// <summary>Varsayılan sıralama: "id DESC".</summary>
    public string Sira { get; set; }
    public Dictionary<string, AlanTanimi> Alanlar { get; } = new();
    /// <summary>Rol → "yok" | "oku" | "yaz".</summary>
    public Dictionary<string, string> Izinler { get; } = new();
    /// <summary>Ödeme kalemleri (yalnız satis, arac_alis); yoksa null.</summary>
    public KalemTanimi Kalemler { get; set; }
}

public class KalemTanimi
{
    public string Baslik { get; set; }
    public Dictionary<string, AlanTanimi> Alanlar { get; } = new();
}

/// <summary>Şemadaki bir alan. Tür: metin, uzun_metin, tam, ondalik, para, yuzde, tarih, bool, secim, coklu_secim, iliski, numara.</summary>
public class AlanTanimi
{
    public string Ad { get; set; }
    public string Tur { get; set; }
    public string Etiket { get; set; }
    public bool Zorunlu { get; set; }
    public bool Liste { get; set; }
    public bool SaltOkunur { get; set; }
    public Dictionary<string, string> Secenekler { get; } = new();
    public string Hedef { get; set; }
    public object Varsayilan { get; set; }
    public string Onek { get; set; }

    public bool Sayisal => Tur is "ondalik" or "para" or "yuzde";
    /// <summary>SQLite sütun türü.</summary>
    public string SqlTuru => Sayisal ? "REAL" : Tur is "tam" or "bool" or "iliski" ? "INTEGER" : "TEXT";
}
