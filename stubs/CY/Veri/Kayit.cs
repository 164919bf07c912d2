// CY platformunun yerine geçen kısım (stand-in): kayıt, koşul, hata ve kaydetme seçenekleri.
using System.Collections;

namespace CY.Veri;

/// <summary>Bir satır: alan adı → değer. Ham değerler long/double/string/null olabilir; okuyucular çevirir.</summary>
public class Kayit : Dictionary<string, object>
{
    public Kayit() { }

    public Kayit(IDictionary<string, object> kaynak) : base(kaynak) { }

    /// <summary>Olmayan alan null döner (platformdaki gibi; KeyNotFoundException yok).</summary>
    public new object this[string alan]
    {
        get => TryGetValue(alan, out var v) ? v : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");

    public string Metin(string alan) => Cevir.Metin(this[alan]);

    public string MetinVeyaNull(string alan) => Cevir.Bos(this[alan]) ? null : Cevir.Metin(this[alan]);

    public long Tam(string alan) => Cevir.Tam(this[alan]);

    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);

    public bool Bool(string alan) => Cevir.Bool(this[alan]);
}

/// <summary>Liste koşulu. Anahtar "alan" ya da "alan >=", "alan <=", "alan !=", "alan <", "alan >";
/// değer null → IS NULL; metin listesi → IN (...).</summary>
public class Kosul : Dictionary<string, object>
{
    static readonly string[] Islecler = { "=", "!=", ">=", "<=", ">", "<" };

    /// <summary>WHERE parçası (başında WHERE yok) ve parametreleri; boşsa "1=1".</summary>
    internal static string Sql(IEnumerable<Kosul> kosullar, List<object> parametreler)
    {
        var parcalar = new List<string>();
        foreach (var kosul in kosullar)
        {
            if (kosul == null) continue;
            foreach (var kv in kosul)
            {
                var anahtar = kv.Key.Trim();
                int bosluk = anahtar.IndexOf(' ');
                string alan = bosluk < 0 ? anahtar : anahtar[..bosluk];
                string islec = bosluk < 0 ? "=" : anahtar[(bosluk + 1)..].Trim();
                if (!Islecler.Contains(islec)) throw new Hata("Geçersiz koşul işleci: " + kv.Key);
                string sutun = "`" + alan.Replace("`", "") + "`";
                var deger = kv.Value;
                if (deger == null || deger is DBNull)
                {
                    parcalar.Add(sutun + (islec == "!=" ? " IS NOT NULL" : " IS NULL"));
                }
                else if (deger is IEnumerable liste && deger is not string)
                {
                    var ogeler = liste.Cast<object>().ToList();
                    parametreler.AddRange(ogeler);
                    parcalar.Add(sutun + (islec == "!=" ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                }
                else
                {
                    parcalar.Add(sutun + " " + islec + " ?");
                    parametreler.Add(deger);
                }
            }
        }
        return parcalar.Count == 0 ? "1=1" : string.Join(" AND ", parcalar);
    }
}

/// <summary>Kural reddi; mesajı kullanıcıya gösterilir.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Şemanın bulduğu hatalar: alan → mesaj.</summary>
public class DogrulamaHatasi : Hata
{
    public Dictionary<string, string> Hatalar { get; }

    public DogrulamaHatasi(Dictionary<string, string> hatalar)
        : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;
}

public class KaydetSecenek
{
    /// <summary>Bildirim üretmeyen kaydetme.</summary>
    public static KaydetSecenek SessizSecenek { get; } = new KaydetSecenek { Sessiz = true };

    public bool Sessiz { get; set; }
}
