// CY platformunun yerine geçen kısım (stand-in): sektörün doldurduğu davranış kayıt defteri.
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>Sektörün kancaları ve ekranları. Veri katmanı kancaları, Kabuk ekran kayıtlarını tüketir.
/// Temsilci türleri WPF türü anmaz (ekranlar object döner).</summary>
public class Davranis
{
    public Dictionary<string, List<Action<Kayit, Kayit, Uygulama, List<Kayit>>>> KaydetOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit, Uygulama, List<Kayit>>>> KaydetSonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    /// <summary>varlık → (alan → hesap)</summary>
    public Dictionary<string, Dictionary<string, Func<Kayit, Uygulama, object>>> Sanallar { get; } = new();
    /// <summary>varlık → (alan → yeni kayıt varsayılanı)</summary>
    public Dictionary<string, Dictionary<string, Func<Uygulama, object>>> Varsayilanlar { get; } = new();
    public Dictionary<string, List<Func<Uygulama, Kosul>>> ListeKosullari { get; } = new();
    public Dictionary<string, List<Func<Kayit, Uygulama, string>>> SatirRenkleri { get; } = new();
    public Dictionary<string, List<Func<Kayit, Uygulama, object>>> DetayEkleri { get; } = new();
    public List<(int Sira, Func<Uygulama, object> Fn)> PanoOzeller { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazanlar { get; } = new();
    public List<Action<Uygulama>> Demolar { get; } = new();
    public List<(string Ad, Action<Uygulama> Fn)> Testler { get; } = new();

    static void Ekle<T>(Dictionary<string, List<T>> d, string varlik, T fn)
    {
        if (!d.TryGetValue(varlik, out var l)) d[varlik] = l = new List<T>();
        l.Add(fn);
    }

    /// <summary>(yeni birleşik kayıt, eski ya da null, uygulama, geçerli kalemler ya da null)</summary>
    public void KaydetOnce(string varlik, Action<Kayit, Kayit, Uygulama, List<Kayit>> fn) => Ekle(KaydetOnceler, varlik, fn);
    /// <summary>yeni kayıtta "id" vardır.</summary>
    public void KaydetSonra(string varlik, Action<Kayit, Kayit, Uygulama, List<Kayit>> fn) => Ekle(KaydetSonralar, varlik, fn);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> fn) => Ekle(SilOnceler, varlik, fn);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> fn) => Ekle(SilSonralar, varlik, fn);

    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object> fn)
    {
        if (!Sanallar.TryGetValue(varlik, out var d)) Sanallar[varlik] = d = new();
        d[alan] = fn;
    }

    public void Varsayilan(string varlik, string alan, Func<Uygulama, object> fn)
    {
        if (!Varsayilanlar.TryGetValue(varlik, out var d)) Varsayilanlar[varlik] = d = new();
        d[alan] = fn;
    }

    /// <summary>Geçerli kullanıcının listelerine ek koşul; null = ek koşul yok.</summary>
    public void ListeKosul(string varlik, Func<Uygulama, Kosul> fn) => Ekle(ListeKosullari, varlik, fn);
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string> fn) => Ekle(SatirRenkleri, varlik, fn);
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object> fn) => Ekle(DetayEkleri, varlik, fn);
    public void PanoOzel(int sira, Func<Uygulama, object> fn) => PanoOzeller.Add((sira, fn));
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> fn) => Raporlar[ad] = fn;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> fn) => Sayfalar[ad] = fn;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> fn) => BelgeKosullari[belge] = fn;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> fn) => BelgeYazanlar[belge] = fn;
    public void Demo(Action<Uygulama> fn) => Demolar.Add(fn);
    public void Test(string ad, Action<Uygulama> fn) => Testler.Add((ad, fn));
}
