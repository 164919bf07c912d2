// CY platformunun yerine geçen kısım (stand-in): tohumlu demo verisi üreteci (Türkçe adlar, geçerli TCKN/VKN/IBAN).
using System.Numerics;

namespace CY.Veri;

/// <summary>Demo firması için tekrarlanabilir (Tohum) ve geçerli görünen değerler.</summary>
public static class Demo
{
    // xunit sınıfları paralel koşar: her iş parçacığının kendi üreteci olur.
    [ThreadStatic] static Random _rr;
    [ThreadStatic] static HashSet<string> _pp;
    static Random _r => _rr ??= new Random();
    static HashSet<string> _plakalar => _pp ??= new HashSet<string>();

    static readonly string[] Adlar =
    {
        "Ahmet", "Mehmet", "Mustafa", "Ali", "Hüseyin", "Hasan", "İbrahim", "Murat", "Emre", "Burak", "Oğuz", "Cem",
        "Ayşe", "Fatma", "Zeynep", "Elif", "Emine", "Hülya", "Özlem", "Derya", "Selin", "Gülşen", "Büşra", "Merve"
    };

    static readonly string[] Soyadlar =
    {
        "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir", "Arslan",
        "Doğan", "Kılıç", "Aslan", "Çetin", "Kara", "Koç", "Kurt", "Özkan", "Şimşek", "Polat", "Erdoğan", "Güneş", "Aksoy"
    };

    // Demo firması Bursa'da; başka il için "Merkez".
    static readonly string[] BursaIlceleri = { "Osmangazi", "Nilüfer", "Yıldırım", "Gürsu", "Kestel", "Mudanya", "İnegöl", "Gemlik" };

    static readonly string[] Mahalleler = { "Cumhuriyet", "Atatürk", "Fatih", "Yeşilova", "Hürriyet", "Barış", "Fevzi Çakmak", "Karşıyaka" };
    static readonly string[] Sokaklar = { "Gül", "Lale", "Papatya", "Çınar", "Menekşe", "Akasya", "Zambak", "Ihlamur" };
    const string PlakaHarf = "ABCDEFGHIJKLMNOPRSTUVYZ";

    /// <summary>Üreteci tohumlar; aynı tohum aynı veriyi verir.</summary>
    public static void Tohum(int tohum)
    {
        _rr = new Random(tohum);
        _plakalar.Clear();
    }

    /// <summary>[min, max] aralığında tam sayı (iki uç dahil).</summary>
    public static long Sayi(long min, long max) => _r.NextInt64(min, max + 1);

    public static T Sec<T>(IReadOnlyList<T> liste) => liste[_r.Next(liste.Count)];

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    /// <summary>11 haneli, denetim haneleri doğru T.C. kimlik no.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = _r.Next(1, 10);
        for (int i = 1; i < 9; i++) d[i] = _r.Next(10);
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        d[9] = ((tek * 7 - cift) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    /// <summary>10 haneli, denetim hanesi doğru vergi kimlik no.</summary>
    public static string Vkn()
    {
        var d = new int[10];
        for (int i = 0; i < 9; i++) d[i] = _r.Next(10);
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int t = (d[i] + 9 - i) % 10;
            int v = t * (1 << (9 - i)) % 9;
            if (t != 0 && v == 0) v = 9;
            toplam += v;
        }
        d[9] = (10 - toplam % 10) % 10;
        return string.Concat(d);
    }

    /// <summary>Cep telefonu: 05xx xxx xx xx</summary>
    public static string Telefon() =>
        $"05{Sec(new[] { "30", "32", "33", "35", "36", "41", "42", "43", "44", "46", "52", "53", "55" })} {_r.Next(100, 1000)} {_r.Next(10, 100)} {_r.Next(10, 100)}";

    /// <summary>Sabit telefon: 0224 xxx xx xx</summary>
    public static string SabitTelefon(string alanKodu) => $"0{alanKodu} {_r.Next(200, 1000)} {_r.Next(10, 100)} {_r.Next(10, 100)}";

    /// <summary>26 karakterlik, denetim haneleri doğru TR IBAN.</summary>
    public static string Iban()
    {
        string banka = Sec(new[] { "00010", "00012", "00015", "00046", "00062", "00064", "00067", "00111" });
        string hesap = string.Concat(Enumerable.Range(0, 16).Select(_ => _r.Next(10)));
        string bban = banka + "0" + hesap;
        int mod = (int)(BigInteger.Parse(bban + "292700") % 97);   // T=29, R=27
        return "TR" + (98 - mod).ToString("00") + bban;
    }

    public static string Ilce(string il) => il == "Bursa" ? Sec(BursaIlceleri) : "Merkez";

    public static string Adres(string il) =>
        $"{Sec(Mahalleler)} Mah. {Sec(Sokaklar)} Sk. No: {_r.Next(1, 120)}/{_r.Next(1, 16)} {Ilce(il)}/{il}";

    /// <summary>Benzersiz plaka: "16 ABC 123" biçimi.</summary>
    public static string Plaka(string ilKodu)
    {
        while (true)
        {
            int harf = _r.Next(1, 4);
            string h = string.Concat(Enumerable.Range(0, harf).Select(_ => PlakaHarf[_r.Next(PlakaHarf.Length)]));
            string n = harf switch { 1 => _r.Next(1000, 10000).ToString(), 2 => _r.Next(100, 1000).ToString(), _ => _r.Next(10, 1000).ToString() };
            string p = $"{ilKodu} {h} {n}";
            if (_plakalar.Add(p)) return p;
        }
    }
}
