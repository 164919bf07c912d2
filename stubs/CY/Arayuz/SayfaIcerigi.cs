// CY platformunun yerine geçen kısım (stand-in): bir sayfanın çizimi — içerik, üst çubuk eylemleri, alt başlık.
using System.Windows;

namespace CY.Arayuz;

/// Sayfa ya da raporun döndürdüğü içerik. Kabuk başlığın yanında Aksiyonlar'ı, altında AltBaslik'ı gösterir.
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string altBaslik = null)
    {
        Icerik = icerik;
        AltBaslik = altBaslik;
    }

    public UIElement Icerik { get; }
    public string AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}
