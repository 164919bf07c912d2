namespace GaleriKar;

/// <summary>Mevzuat kontrolünün tek bir kural sonucu.</summary>
public sealed class Kural
{
    public string Ad { get; set; } = "";
    /// <summary>gecti | kaldi | muaf | bilgi</summary>
    public string Durum { get; set; } = "gecti";
    public string Mesaj { get; set; } = "";
    /// <summary>Yönetici gerekçesiyle bile geçilemeyen kural.</summary>
    public bool Gecilemez { get; set; }
}
