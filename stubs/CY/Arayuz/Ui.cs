// CY platformunun yerine geçen kısım (stand-in): Ui — sayfaların kullandığı sade WPF öğe fabrikaları.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// Eklenen her çocuğun arasına sabit boşluk koyan dikey yığın.
public sealed class AralikliYigin : StackPanel
{
    readonly double aralik;

    public AralikliYigin(double aralik) => this.aralik = aralik;

    protected override void OnVisualChildrenChanged(DependencyObject eklenen, DependencyObject cikan)
    {
        base.OnVisualChildrenChanged(eklenen, cikan);
        if (eklenen is FrameworkElement f && Children.Count > 1 && Children.IndexOf(f) > 0)
        {
            var m = f.Margin;
            f.Margin = new Thickness(m.Left, Math.Max(m.Top, aralik), m.Right, m.Bottom);
        }
    }
}

public static class Ui
{
    // ---- renkler ----

    static readonly Dictionary<string, string> Renkler = new()
    {
        ["mavi"] = "#2563eb", ["yesil"] = "#16a34a", ["kirmizi"] = "#dc2626", ["turuncu"] = "#ea580c",
        ["mor"] = "#7c3aed", ["gri"] = "#6b7280", ["sari"] = "#ca8a04", ["turkuaz"] = "#0d9488",
    };

    /// Uygulama kaynakları: MutedBrush, DangerBrush, AnaBrush (markanın rengi).
    public static ResourceDictionary Kaynaklar(string anaRenk)
    {
        return new ResourceDictionary
        {
            ["MutedBrush"] = Firca("#6b7280"),
            ["DangerBrush"] = Firca("#dc2626"),
            ["AnaBrush"] = Firca(string.IsNullOrEmpty(anaRenk) ? "#2563eb" : anaRenk),
        };
    }

    internal static SolidColorBrush Firca(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// Renk adı (mavi, yesil, … ana) → fırça.
    internal static Brush Renk(string ad)
    {
        if (ad == "ana")
            return Application.Current?.TryFindResource("AnaBrush") as Brush ?? Firca("#2563eb");
        return Firca(ad != null && Renkler.TryGetValue(ad, out var h) ? h : Renkler["gri"]);
    }

    static Brush Acik(string ad, byte alfa = 0x26)
    {
        var c = ((SolidColorBrush)Renk(ad)).Color;
        var b = new SolidColorBrush(Color.FromArgb(alfa, c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    static void Soluk(FrameworkElement e) => e.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");

    // ---- yerleşim ----

    public static StackPanel Dikey(double aralik, params UIElement[] ogeler)
    {
        var p = new AralikliYigin(aralik);
        foreach (var o in ogeler)
            if (o != null) p.Children.Add(o);
        return p;
    }

    public static Border Kart(UIElement icerik, string baslik = null, UIElement eylem = null, string yardimci = null)
    {
        var ic = new DockPanel();
        if (baslik != null || eylem != null || yardimci != null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            if (eylem != null)
            {
                DockPanel.SetDock(eylem, Dock.Right);
                ust.Children.Add(eylem);
            }
            var yazilar = new StackPanel();
            if (baslik != null) yazilar.Children.Add(new TextBlock { Text = baslik, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (yardimci != null) yazilar.Children.Add(Ipucu(yardimci));
            ust.Children.Add(yazilar);
            DockPanel.SetDock(ust, Dock.Top);
            ic.Children.Add(ust);
        }
        if (icerik != null) ic.Children.Add(icerik);
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Firca("#e5e7eb"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Child = ic,
        };
    }

    public static StackPanel Bolum(string baslik, UIElement icerik) => Dikey(6, UstBaslik(baslik), icerik);

    public static UniformGrid Izgara(IEnumerable<UIElement> ogeler, int sutun = 2, double araAralik = 10)
    {
        var g = new UniformGrid { Columns = Math.Max(1, sutun), Margin = new Thickness(0, 0, -araAralik, -araAralik) };
        foreach (var o in ogeler)
        {
            if (o == null) continue;
            g.Children.Add(new Border { Child = o, Margin = new Thickness(0, 0, araAralik, araAralik) });
        }
        return g;
    }

    /// Öğeleri eşit genişlikte dizer; enAzGenislik verilirse dar alanda sütun sayısını azaltır.
    public static UniformGrid DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double aralik = 16, double enAzGenislik = 0)
    {
        var liste = ogeler.Where(o => o != null).ToList();
        int enCok = Math.Max(1, Math.Min(sutun, Math.Max(1, liste.Count)));
        var g = Izgara(liste, enCok, aralik);
        if (enAzGenislik > 0)
            g.SizeChanged += (_, e) =>
                g.Columns = Math.Max(1, Math.Min(enCok, (int)(e.NewSize.Width / (enAzGenislik + aralik))));
        return g;
    }

    /// 12 sütunluk form ızgarası: (öğe, genişlik 1–12), sığmayan alt satıra iner.
    public static Grid Form(params (UIElement Oge, int Genislik)[] ogeler)
    {
        var g = new Grid();
        for (int i = 0; i < 12; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int satir = 0, sutun = 0;
        foreach (var (oge, gen) in ogeler)
        {
            if (oge == null) continue;
            int span = Math.Clamp(gen, 1, 12);
            if (sutun + span > 12) { satir++; sutun = 0; }
            while (g.RowDefinitions.Count <= satir) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var kap = new Border { Child = oge, Margin = new Thickness(0, 0, 12, 10) };
            Grid.SetRow(kap, satir);
            Grid.SetColumn(kap, sutun);
            Grid.SetColumnSpan(kap, span);
            g.Children.Add(kap);
            sutun += span;
        }
        return g;
    }

    public static Grid Form(params (UIElement Oge, AlanGenisligi Genislik)[] ogeler)
        => Form(ogeler.Select(o => (o.Oge, (int)o.Genislik)).ToArray());

    // ---- tablo ----

    /// Sütunlu tablo. satirlar: hücreler (metin ya da öğe); toplam: alt satır; satirAc: satıra tıklanınca (sıra no);
    /// cizgili: satır ayırıcı çizgi; satirRengi: satırın renk adı (null: renksiz); kaydir: geniş tabloda yatay kaydırma.
    public static FrameworkElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object>> satirlar,
        IEnumerable<object> toplam = null, Action<int> satirAc = null, string bosMetin = "Kayıt bulunamadı.",
        bool cizgili = true, Func<int, string> satirRengi = null, bool kaydir = false)
    {
        var st = sutunlar.ToList();
        var g = new Grid();
        foreach (var s in st) g.ColumnDefinitions.Add(new ColumnDefinition { Width = s.Genislik(), MinWidth = s.EnAz });
        int n = Math.Max(1, st.Count);
        var cizgi = Firca("#e5e7eb");

        int YeniSatir()
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            return g.RowDefinitions.Count - 1;
        }

        void Zemin(int r, Brush arka, Thickness kenar)
        {
            var z = new Border { Background = arka ?? Brushes.Transparent, BorderBrush = cizgi, BorderThickness = kenar };
            Grid.SetRow(z, r);
            Grid.SetColumnSpan(z, n);
            g.Children.Add(z);
        }

        void Hucre(int r, int c, object v, bool kalin)
        {
            if (v == null || c >= st.Count) return;
            var s = st[c];
            FrameworkElement e = v as FrameworkElement;
            if (e == null)
            {
                var t = new TextBlock
                {
                    Text = Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture),
                    TextAlignment = s.Sayi ? TextAlignment.Right : TextAlignment.Left,
                    TextWrapping = s.Sarili ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    FontWeight = kalin || s.Kalin ? FontWeights.SemiBold : FontWeights.Normal,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                e = t;
            }
            else if (s.Sayi && e.HorizontalAlignment == HorizontalAlignment.Stretch && e is not TextBlock)
            {
                e.HorizontalAlignment = HorizontalAlignment.Right;
            }
            if (e is TextBlock tb && s.Sayi) tb.TextAlignment = TextAlignment.Right;
            e.Margin = new Thickness(8, 5, 8, 5);
            if (e.VerticalAlignment == VerticalAlignment.Stretch) e.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(e, r);
            Grid.SetColumn(e, c);
            g.Children.Add(e);
        }

        int bas = YeniSatir();
        Zemin(bas, Firca("#f3f4f6"), new Thickness(0, 0, 0, 1));
        for (int c = 0; c < st.Count; c++)
        {
            var t = new TextBlock { Text = st[c].Baslik, FontSize = 12, FontWeight = FontWeights.SemiBold };
            Soluk(t);
            Hucre(bas, c, t, true);
        }

        var satirNo = new Dictionary<int, int>();
        int i = 0;
        foreach (var satir in satirlar)
        {
            int r = YeniSatir();
            satirNo[r] = i;
            string renk = satirRengi?.Invoke(i);
            Zemin(r, renk != null ? Acik(renk, 0x22) : null, cizgili ? new Thickness(0, 0, 0, 1) : new Thickness(0));
            int c = 0;
            foreach (var h in satir) Hucre(r, c++, h, false);
            i++;
        }
        if (i == 0)
        {
            int r = YeniSatir();
            var b = new TextBlock { Text = bosMetin, Margin = new Thickness(8, 10, 8, 10) };
            Soluk(b);
            Grid.SetRow(b, r);
            Grid.SetColumnSpan(b, n);
            g.Children.Add(b);
        }
        if (toplam != null)
        {
            int r = YeniSatir();
            Zemin(r, null, new Thickness(0, 1, 0, 0));
            int c = 0;
            foreach (var h in toplam) Hucre(r, c++, h, true);
        }

        if (satirAc != null)
        {
            g.Cursor = Cursors.Hand;
            g.Background = Brushes.Transparent;
            g.MouseLeftButtonUp += (_, e) =>
            {
                DependencyObject d = e.OriginalSource as DependencyObject;
                while (d != null && !ReferenceEquals(LogicalOrVisualParent(d), g))
                {
                    if (d is ButtonBase or TextBox or ComboBox or Hyperlink) return;
                    d = LogicalOrVisualParent(d);
                }
                if (d is UIElement u and not ButtonBase && satirNo.TryGetValue(Grid.GetRow(u), out int no)) satirAc(no);
            };
        }

        if (!kaydir) return g;
        var sv = new ScrollViewer { Content = g, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // İç ScrollViewer tekerleği dikey kaydıramasa da yutar: tekerlek sayfayı kaydıran dış kaydırıcıya geçirilir.
        sv.PreviewMouseWheel += (_, e) =>
        {
            e.Handled = true;
            (VisualTreeHelper.GetParent(sv) as UIElement)?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent });
        };
        return sv;
    }

    static DependencyObject LogicalOrVisualParent(DependencyObject d)
        => d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    // ---- göstergeler ----

    public static Border Istatistik(string baslik, string deger, string ikon, string renk, string alt = null, Action tikla = null)
    {
        var ic = Dikey(2);
        var b = new TextBlock { Text = baslik, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        Soluk(b);
        ic.Children.Add(b);
        ic.Children.Add(new TextBlock { Text = deger ?? "—", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Renk(renk) });
        if (!string.IsNullOrEmpty(alt)) ic.Children.Add(Yazi(alt, sarili: true, boyut: 11.5, soluk: true));
        var k = new Border
        {
            Background = Brushes.White,
            BorderBrush = Renk(renk),
            BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Child = ic,
            Tag = ikon,
        };
        if (tikla != null)
        {
            k.Cursor = Cursors.Hand;
            k.MouseLeftButtonUp += (_, _) => tikla();
        }
        return k;
    }

    public static Border Rozet(string metin, string renk, bool kucuk = false) => new()
    {
        Background = Acik(renk),
        CornerRadius = new CornerRadius(9),
        Padding = kucuk ? new Thickness(6, 1, 6, 1) : new Thickness(9, 2, 9, 2),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin ?? string.Empty, FontSize = kucuk ? 11 : 12, Foreground = Renk(renk), FontWeight = FontWeights.SemiBold },
    };

    /// Seçim alanının değerini şemadaki adıyla rozet olarak gösterir.
    public static Border SecimRozeti(Uygulama app, string varlik, string alan, object deger)
        => Rozet(Cevir.Bos(deger) ? "—" : app.Goster(varlik, alan, deger), "mavi", true);

    /// Sütun grafiği; bicim: "para" (₺) ya da "sayi".
    public static Grid CubukGrafik(IEnumerable<(string Etiket, double Deger)> veriler, string bicim, double yukseklik, string renk)
    {
        var v = veriler.ToList();
        double enCok = v.Count == 0 ? 0 : v.Max(x => x.Deger);
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(yukseklik) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < v.Count; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            string yazi = bicim == "para" ? Tr.ParaBicim((decimal)v[i].Deger, "₺") : Tr.SayiKisa((decimal)v[i].Deger);
            var d = new TextBlock { Text = yazi, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center };
            var cubuk = new Border
            {
                Background = Renk(renk),
                Height = enCok > 0 ? Math.Max(2, yukseklik * v[i].Deger / enCok) : 2,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(6, 0, 6, 0),
                CornerRadius = new CornerRadius(3, 3, 0, 0),
            };
            var e = new TextBlock { Text = v[i].Etiket, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            Soluk(e);
            Grid.SetColumn(d, i);
            Grid.SetColumn(cubuk, i);
            Grid.SetRow(cubuk, 1);
            Grid.SetColumn(e, i);
            Grid.SetRow(e, 2);
            g.Children.Add(d);
            g.Children.Add(cubuk);
            g.Children.Add(e);
        }
        return g;
    }

    // ---- yazılar ----

    public static TextBlock Yazi(string metin, bool sarili = false, double boyut = 13, bool kalin = false, bool soluk = false,
        bool yardimci = false)
    {
        var t = new TextBlock
        {
            Text = metin ?? string.Empty,
            FontSize = yardimci ? Math.Min(boyut, 12) : boyut,
            TextWrapping = sarili ? TextWrapping.Wrap : TextWrapping.NoWrap,
            FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
        };
        if (soluk || yardimci) Soluk(t);
        return t;
    }

    /// Parçalı yazı: metin ya da (metin, kalın) ikilisi.
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        foreach (var p in parcalar)
        {
            switch (p)
            {
                case ValueTuple<string, bool> (var m, var k):
                    t.Inlines.Add(new Run(m ?? string.Empty) { FontWeight = k ? FontWeights.SemiBold : FontWeights.Normal });
                    break;
                case null:
                    break;
                default:
                    t.Inlines.Add(new Run(Convert.ToString(p, System.Globalization.CultureInfo.CurrentCulture)));
                    break;
            }
        }
        return t;
    }

    public static TextBlock Kalin(string metin) => Yazi(metin, kalin: true);

    public static TextBlock Ipucu(string metin) => Yazi(metin, sarili: true, boyut: 12, soluk: true);

    /// Renkli uyarı kutusu; tur: uyari, hata, basari, bilgi.
    public static Border Uyari(string metin, string tur = "uyari")
    {
        string renk = tur switch { "hata" => "kirmizi", "basari" => "yesil", "bilgi" => "mavi", _ => "sari" };
        return new Border
        {
            Background = Acik(renk, 0x1c),
            BorderBrush = Renk(renk),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 7, 10, 7),
            Child = new TextBlock { Text = metin ?? string.Empty, TextWrapping = TextWrapping.Wrap, FontSize = 13 },
        };
    }

    public static Border Bos(string metin, string ikon)
    {
        var t = Yazi(metin, sarili: true, boyut: 13, soluk: true);
        t.TextAlignment = TextAlignment.Center;
        return new Border { Padding = new Thickness(20, 24, 20, 24), Child = t, Tag = ikon };
    }

    public static TextBlock UstBaslik(string metin)
        => new() { Text = metin ?? string.Empty, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) };

    /// İki satırlı hücre: üstte ana metin, altta soluk açıklama (null ise yok).
    public static StackPanel IkiSatir(string ust, string alt, bool kalin = false)
    {
        var p = new StackPanel();
        p.Children.Add(Yazi(ust, kalin: kalin));
        if (!string.IsNullOrEmpty(alt)) p.Children.Add(Yazi(alt, boyut: 11.5, soluk: true));
        return p;
    }

    /// Etiket / değer listesi; değer metin ya da öğe.
    public static Grid TanimListesi(params (string Etiket, object Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int r = 0;
        foreach (var (etiket, deger) in satirlar)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(etiket, soluk: true);
            e.Margin = new Thickness(0, 3, 16, 3);
            Grid.SetRow(e, r);
            g.Children.Add(e);
            var d = deger as FrameworkElement ?? Yazi(Convert.ToString(deger, System.Globalization.CultureInfo.CurrentCulture), sarili: true);
            d.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(d, r);
            Grid.SetColumn(d, 1);
            g.Children.Add(d);
            r++;
        }
        return g;
    }

    public static TextBlock Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin ?? string.Empty));
        h.Click += (_, _) => tikla?.Invoke();
        return new TextBlock(h);
    }

    /// Düğme; tur: ana, ikincil, hayalet, basari, baglanti, tehlike.
    public static Button Buton(string metin, string tur = "ikincil", string ikon = null, Action tikla = null, string ipucu = null)
    {
        var b = new Button
        {
            Content = metin,
            Padding = tur == "baglanti" ? new Thickness(0) : new Thickness(12, 5, 12, 5),
            ToolTip = ipucu,
            Tag = ikon,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        switch (tur)
        {
            case "ana":
                b.SetResourceReference(Control.BackgroundProperty, "AnaBrush");
                b.Foreground = Brushes.White;
                break;
            case "basari":
                b.Background = Renk("yesil");
                b.Foreground = Brushes.White;
                break;
            case "tehlike":
                b.Background = Renk("kirmizi");
                b.Foreground = Brushes.White;
                break;
            case "hayalet":
            case "baglanti":
                b.Background = Brushes.Transparent;
                b.BorderThickness = new Thickness(tur == "hayalet" ? 1 : 0);
                if (tur == "baglanti") b.Foreground = Renk("mavi");
                break;
            default:
                b.Background = Brushes.White;
                break;
        }
        if (tikla != null) b.Click += (_, _) => tikla();
        return b;
    }

    // ---- girişler ----

    public static MetinAlani Metin(string etiket, string deger = null, string yer = null, bool zorunlu = false, string yardim = null)
        => new(etiket, deger, yer, zorunlu, yardim);

    /// en: izin verilen en küçük değer; enFazla: en büyük.
    public static SayiAlani Sayi(string etiket, decimal? deger = null, int basamak = 0, string birim = null, bool zorunlu = false,
        string yardim = null, decimal? enFazla = null, decimal? en = null)
        => new(etiket, deger, basamak, birim, zorunlu, yardim, enFazla, en);

    public static SayiAlani Para(string etiket, decimal? deger = null, bool zorunlu = false, string yardim = null)
        => new(etiket, deger, 2, "₺", zorunlu, yardim, null, null);

    public static TarihAlani Tarih(string etiket = null, DateTime? tarih = null, bool zorunlu = false, string yardim = null)
        => new(etiket, tarih, zorunlu, yardim);

    public static SecimAlani Secim(string etiket, IEnumerable<SecimOgesi> ogeler, string secili = null, string bosMetin = null,
        bool zorunlu = false)
        => new(etiket, ogeler, secili, bosMetin, zorunlu, false);

    /// Kod → ad sözlüğünden seçim.
    public static SecimAlani Secim(string etiket, IEnumerable<KeyValuePair<string, string>> ogeler, string secili = null,
        string bosMetin = null)
        => new(etiket, ogeler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), secili, bosMetin, false, false);

    public static SecimAlani AramaliSecim(string etiket, IEnumerable<SecimOgesi> ogeler, string secili = null, string bosMetin = null)
        => new(etiket, ogeler, secili, bosMetin, false, true);

    public static OnayAlani OnayKutusu(string etiket, bool deger = false) => new(etiket, deger);
}
