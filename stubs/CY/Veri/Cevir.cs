// CY platformunun yerine geçen kısım (stand-in): değer çevirileri, saat, tarih çözümü ve Türkçe biçimler.
using System.Collections;
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Ham değer (long/double/decimal/string/bool/null) çevirileri; saklama biçimi değişmez kültürdür.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Sözlük ya da anonim nesne → alan/değer çiftleri (varsayılanlar, sayfa parametreleri, liste süzgeçleri).</summary>
    public static IEnumerable<KeyValuePair<string, object>> Ciftler(object o)
    {
        if (o is IDictionary d)
            foreach (DictionaryEntry e in d) yield return new(e.Key.ToString()!, e.Value);
        else if (o != null)
            foreach (var p in o.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                yield return new(p.Name, p.GetValue(o));
    }

    internal static readonly NumberFormatInfo TrSayi = new()
    {
        NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-"
    };

    /// <summary>null, DBNull ya da boş/boşluk metin.</summary>
    public static bool Bos(object v) => v == null || v is DBNull || (v is string s && string.IsNullOrWhiteSpace(s));

    public static string Metin(object v)
    {
        switch (v)
        {
            case null: case DBNull: return "";
            case string s: return s;
            case bool b: return b ? "1" : "0";
            case decimal d: return d.ToString("0.############################", Inv);
            case double x: return Metin((decimal)x);
            case DateTime t: return t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
            case IFormattable f: return f.ToString(null, Inv);
            case IEnumerable e: return string.Join(",", e.Cast<object>().Select(Metin));
            default: return v.ToString() ?? "";
        }
    }

    public static decimal Ondalik(object v) => OndalikDene(v, out var d) ? d : 0m;

    /// <summary>Sayıya çevrilebiliyor mu? Boş değer 0 sayılır.</summary>
    internal static bool OndalikDene(object v, out decimal sonuc)
    {
        sonuc = 0m;
        switch (v)
        {
            case null: case DBNull: return true;
            case decimal d: sonuc = d; return true;
            case bool b: sonuc = b ? 1 : 0; return true;
            case double x: sonuc = (decimal)x; return true;
            case string s:
                s = s.Trim().Replace(" ", "").Replace("₺", "");
                if (s.Length == 0) return true;
                if (decimal.TryParse(s, NumberStyles.Float, Inv, out sonuc)) return true;
                return decimal.TryParse(s, NumberStyles.Number, TrSayi, out sonuc);
            case IConvertible c:
                try { sonuc = c.ToDecimal(Inv); return true; } catch { return false; }
            default: return false;
        }
    }

    public static long Tam(object v) => v switch
    {
        null or DBNull => 0,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        _ => (long)Math.Round(Ondalik(v), MidpointRounding.AwayFromZero)
    };

    public static bool Bool(object v) => v switch
    {
        null or DBNull => false,
        bool b => b,
        string s => s.Trim().ToLowerInvariant() is "1" or "true",
        _ => Ondalik(v) != 0m
    };

    /// <summary>SQLite'a bağlanacak değer: decimal → double, bool → 0/1, tarih → yyyy-MM-dd.</summary>
    internal static object DbDegeri(object v) => v switch
    {
        null or DBNull => DBNull.Value,
        bool b => b ? 1L : 0L,
        decimal d => (double)d,
        int i => (long)i,
        string or long or double => v,
        _ => Metin(v)
    };
}

public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
}

public static class Alan
{
    /// <summary>yyyy-MM-dd ya da dd.MM.yyyy → yyyy-MM-dd; çözülemezse null.</summary>
    public static string TarihCoz(string s) =>
        DateTime.TryParseExact(s?.Trim(), new[] { "yyyy-MM-dd", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}

/// <summary>Türkçe gösterim biçimleri.</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>1.234.567,89 ₺</summary>
    public static string ParaBicim(object x, string simge = "₺") => Bicim(x, "00") + " " + simge;

    /// <summary>Binlik ayraçlı sayı, sabit basamak: 61.000</summary>
    public static string SayiBicim(object x, int basamak = 0) => Bicim(x, new string('0', basamak));

    /// <summary>Gereksiz sıfırsız kısa sayı, en çok <paramref name="basamak"/> ondalık: 18 · 33,3333</summary>
    public static string SayiKisa(object x, int basamak = 2) => Bicim(x, new string('#', basamak));

    static string Bicim(object x, string ondalik) =>
        Math.Round(Cevir.Ondalik(x), ondalik.Length, MidpointRounding.AwayFromZero).ToString("#,##0." + ondalik, Cevir.TrSayi);

    /// <summary>gg.aa.yyyy; boş değer boş metin.</summary>
    public static string TarihBicim(object tarih)
    {
        var s = Cevir.Metin(tarih);
        var c = Alan.TarihCoz(s);
        return c == null ? s : c[8..] + "." + c[5..7] + "." + c[..4];
    }

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    public static string AyBasi() => Saat.Bugun.ToString("yyyy-MM-01", Inv);

    /// <summary>Tarihe gün ("day") ya da ay ("month") ekler; ay sonu taşmaz (31.01 + 1 ay = 28/29.02).</summary>
    public static string TarihEkle(string tarih, int n, string birim)
    {
        var t = DateTime.ParseExact(Alan.TarihCoz(tarih) ?? throw new Hata("Geçersiz tarih: " + tarih), "yyyy-MM-dd", Inv);
        return (birim == "month" ? t.AddMonths(n) : birim == "day" ? t.AddDays(n) : throw new Hata("Bilinmeyen tarih birimi: " + birim))
            .ToString("yyyy-MM-dd", Inv);
    }

    static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    static readonly string[] Kuvvetler = { "", "bin", "milyon", "milyar", "trilyon", "katrilyon" };

    /// <summary>Tutarın Türkçe yazılışı: "bir milyon iki yüz bin Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Math.Round(tutar, 2, MidpointRounding.AwayFromZero);
        bool eksi = tutar < 0;
        tutar = Math.Abs(tutar);
        var lira = (long)decimal.Truncate(tutar);
        var kurus = (int)((tutar - lira) * 100);
        var sb = new StringBuilder();
        if (eksi) sb.Append("eksi ");
        sb.Append(lira == 0 ? "sıfır" : Sayiyla(lira)).Append(" Türk lirası");
        if (kurus > 0) sb.Append(' ').Append(Sayiyla(kurus)).Append(" kuruş");
        return sb.ToString();
    }

    static string Sayiyla(long n)
    {
        var parcalar = new List<string>();
        for (int k = 0; n > 0; k++, n /= 1000)
        {
            int uc = (int)(n % 1000);
            if (uc == 0) continue;
            string s = k == 1 && uc == 1 ? "" : UcHane(uc);
            parcalar.Insert(0, (s + " " + Kuvvetler[k]).Trim());
        }
        return string.Join(" ", parcalar);
    }

    static string UcHane(int n)
    {
        var l = new List<string>();
        int y = n / 100, o = n / 10 % 10, b = n % 10;
        if (y > 0) l.Add(y == 1 ? "yüz" : Birler[y] + " yüz");
        if (o > 0) l.Add(Onlar[o]);
        if (b > 0) l.Add(Birler[b]);
        return string.Join(" ", l);
    }
}
