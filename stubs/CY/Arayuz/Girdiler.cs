// CY platformunun yerine geçen kısım (stand-in): Ui'nin tablo sütunu, seçim öğesi, form genişliği ve giriş denetimleri.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CY.Arayuz;

/// Tablo sütunu. oran: "*", "2*", "Auto" ya da piksel ("34"); sayi: sağa yaslı; enAz: en küçük genişlik.
public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool sayi = false, string oran = "Auto", double enAz = 0, bool sarili = false, bool kalin = false)
    {
        Baslik = baslik ?? string.Empty;
        Sayi = sayi;
        Oran = string.IsNullOrWhiteSpace(oran) ? "Auto" : oran.Trim();
        EnAz = enAz;
        Sarili = sarili;
        Kalin = kalin;
    }

    public string Baslik { get; }
    public bool Sayi { get; }
    public string Oran { get; }
    public double EnAz { get; }
    public bool Sarili { get; }
    public bool Kalin { get; }

    internal GridLength Genislik()
    {
        if (Oran.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (Oran.EndsWith('*'))
        {
            string k = Oran[..^1];
            return new GridLength(k.Length == 0 ? 1 : double.Parse(k, CultureInfo.InvariantCulture), GridUnitType.Star);
        }
        return new GridLength(double.Parse(Oran, CultureInfo.InvariantCulture));
    }
}

/// Seçim listesi öğesi: kod ve görünen ad.
public sealed record SecimOgesi(string Deger, string Etiket)
{
    public override string ToString() => Etiket;
}

/// Form alanının 12 sütunluk ızgaradaki genişliği.
public enum AlanGenisligi
{
    Ceyrek = 3,
    UcteBir = 4,
    Yari = 6,
}

/// Etiketli giriş alanı: üstte etiket, altta yardım/hata yazısı.
public abstract class GirdiAlani : StackPanel
{
    readonly TextBlock yardimYazisi;
    readonly string yardim;

    protected GirdiAlani(string etiket, bool zorunlu, string yardim)
    {
        this.yardim = yardim;
        if (!string.IsNullOrEmpty(etiket))
        {
            Children.Add(new TextBlock
            {
                Text = etiket + (zorunlu ? " *" : string.Empty),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 3),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        yardimYazisi = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        yardimYazisi.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        YardimGoster(yardim);
    }

    /// Değer kullanıcı tarafından değişince.
    public event EventHandler Degisti;

    protected void Yerlestir(UIElement denetim)
    {
        Children.Add(denetim);
        Children.Add(yardimYazisi);
    }

    protected void DegistiBildir() => Degisti?.Invoke(this, EventArgs.Empty);

    /// Alanın altında hata (kırmızı) gösterir; null ile yardım yazısına döner.
    public void HataGoster(string mesaj)
    {
        if (mesaj == null) { YardimGoster(yardim); return; }
        yardimYazisi.Text = mesaj;
        yardimYazisi.Visibility = Visibility.Visible;
        yardimYazisi.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
    }

    void YardimGoster(string metin)
    {
        yardimYazisi.Text = metin ?? string.Empty;
        yardimYazisi.Visibility = string.IsNullOrEmpty(metin) ? Visibility.Collapsed : Visibility.Visible;
        yardimYazisi.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
    }
}

/// Metin girişi; yer: boşken görünen örnek.
public sealed class MetinAlani : GirdiAlani
{
    readonly TextBox kutu;

    public MetinAlani(string etiket, string deger, string yer, bool zorunlu, string yardim, bool cokSatirli = false)
        : base(etiket, zorunlu, yardim)
    {
        kutu = new TextBox { Text = deger ?? string.Empty, Padding = new Thickness(4, 3, 4, 3) };
        if (cokSatirli)
        {
            kutu.AcceptsReturn = true;
            kutu.TextWrapping = TextWrapping.Wrap;
            kutu.MinHeight = 60;
        }
        kutu.TextChanged += (_, _) => DegistiBildir();
        if (string.IsNullOrEmpty(yer))
        {
            Yerlestir(kutu);
            return;
        }
        var ornek = new TextBlock { Text = yer, IsHitTestVisible = false, Margin = new Thickness(7, 4, 0, 0) };
        ornek.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        void Goster() => ornek.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => Goster();
        Goster();
        var g = new Grid();
        g.Children.Add(kutu);
        g.Children.Add(ornek);
        Yerlestir(g);
    }

    public string Deger
    {
        get => kutu.Text.Trim();
        set => kutu.Text = value ?? string.Empty;
    }
}

/// Sayı / para girişi (Türkçe biçim: 1.250.000,50). SabitBasamak: odak çıkınca `basamak` kadar ondalıkla yazar.
public sealed class SayiAlani : GirdiAlani
{
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    readonly TextBox kutu;
    readonly int basamak;
    readonly decimal? enAz, enFazla;

    public SayiAlani(string etiket, decimal? deger, int basamak, string birim, bool zorunlu, string yardim,
        decimal? enFazla, decimal? enAz) : base(etiket, zorunlu, yardim)
    {
        this.basamak = basamak;
        this.enAz = enAz;
        this.enFazla = enFazla;
        kutu = new TextBox { TextAlignment = TextAlignment.Right, Padding = new Thickness(4, 3, 4, 3) };
        Deger = deger;
        kutu.TextChanged += (_, _) => DegistiBildir();
        kutu.LostFocus += (_, _) => { if (Deger is { } d) Deger = d; };
        if (string.IsNullOrEmpty(birim))
        {
            Yerlestir(kutu);
            return;
        }
        var d = new DockPanel();
        var b = new TextBlock { Text = birim, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(b, Dock.Right);
        d.Children.Add(b);
        d.Children.Add(kutu);
        Yerlestir(d);
    }

    /// true: değer her zaman `basamak` ondalıkla yazılır; false: gereksiz sıfırlar yazılmaz.
    public bool SabitBasamak
    {
        get => sabit;
        set
        {
            sabit = value;
            if (Deger is { } d) Deger = d;
        }
    }

    bool sabit = true;

    public decimal? Deger
    {
        get
        {
            var d = Coz(kutu.Text);
            if (d is null) return null;
            decimal v = Math.Round(d.Value, basamak, MidpointRounding.AwayFromZero);
            if (enAz is { } a && v < a) v = a;
            if (enFazla is { } f && v > f) v = f;
            return v;
        }
        set => kutu.Text = value is { } v
            ? v.ToString(sabit ? "N" + basamak : "#,##0." + new string('#', Math.Max(1, basamak)), Tr)
            : string.Empty;
    }

    /// "1.250.000,50", "1250000.5", "₺ 900.000" → sayı; boş ya da geçersiz → null.
    static decimal? Coz(string metin)
    {
        var s = new string((metin ?? string.Empty).Where(c => char.IsDigit(c) || c is ',' or '.' or '-').ToArray());
        if (s.Length == 0) return null;
        if (s.Contains(','))
        {
            s = s.Replace(".", string.Empty).Replace(',', '.');
        }
        else if (s.Count(c => c == '.') > 1 || (s.LastIndexOf('.') is int i and >= 0 && s.Length - i - 1 == 3))
        {
            s = s.Replace(".", string.Empty);   // binlik ayırıcı
        }
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}

/// Tarih girişi.
public sealed class TarihAlani : GirdiAlani
{
    readonly DatePicker secici;

    public TarihAlani(string etiket, DateTime? tarih, bool zorunlu, string yardim) : base(etiket, zorunlu, yardim)
    {
        secici = new DatePicker { SelectedDate = tarih, SelectedDateFormat = DatePickerFormat.Short };
        secici.SelectedDateChanged += (_, _) => DegistiBildir();
        Yerlestir(secici);
    }

    public DateTime? Deger
    {
        get => secici.SelectedDate;
        set => secici.SelectedDate = value;
    }
}

/// Açılır seçim; bosMetin verilirse başta boş (null) seçenek olur. Aramalı: yazarak süzülür.
public sealed class SecimAlani : GirdiAlani
{
    readonly ComboBox kutu;

    public SecimAlani(string etiket, IEnumerable<SecimOgesi> ogeler, string secili, string bosMetin, bool zorunlu, bool aramali)
        : base(etiket, zorunlu, null)
    {
        var liste = new List<SecimOgesi>();
        if (bosMetin != null) liste.Add(new SecimOgesi(null, bosMetin));
        liste.AddRange(ogeler ?? Enumerable.Empty<SecimOgesi>());
        kutu = new ComboBox { ItemsSource = liste, IsEditable = aramali, IsTextSearchEnabled = true, Padding = new Thickness(4, 3, 4, 3) };
        SeciliDeger = secili;
        if (kutu.SelectedIndex < 0 && bosMetin != null) kutu.SelectedIndex = 0;
        kutu.SelectionChanged += (_, _) => DegistiBildir();
        Yerlestir(kutu);
    }

    /// Seçili kod; boş seçenekte null.
    public string SeciliDeger
    {
        get => (kutu.SelectedItem as SecimOgesi)?.Deger;
        set => kutu.SelectedItem = ((IEnumerable<SecimOgesi>)kutu.ItemsSource).FirstOrDefault(o => o.Deger == value && value != null);
    }
}

/// Onay kutusu.
public sealed class OnayAlani : GirdiAlani
{
    readonly CheckBox kutu;

    public OnayAlani(string etiket, bool deger) : base(null, false, null)
    {
        kutu = new CheckBox { Content = etiket, IsChecked = deger, Margin = new Thickness(0, 20, 0, 0) };
        kutu.Checked += (_, _) => DegistiBildir();
        kutu.Unchecked += (_, _) => DegistiBildir();
        Yerlestir(kutu);
    }

    public bool Deger
    {
        get => kutu.IsChecked == true;
        set => kutu.IsChecked = value;
    }
}
