// CY platformunun yerine geçen kısım (stand-in): WPF kabuğu — kurulum, giriş, ana pencere ve ekran görüntüleri.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

public static class Kabuk
{
    /// Yerel uygulama verisindeki SQLite dosyasıyla uygulamayı açar: ilk açılışta kurulum, sonra giriş ve ana pencere.
    public static int Ac(ArayuzSektoru sektor)
    {
        var uyg = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        try
        {
            uyg.Resources.MergedDictionaries.Add(Ui.Kaynaklar(sektor.Marka.Renk));
            string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
            Directory.CreateDirectory(klasor);
            var d = new Davranis();
            sektor.Davranislar(d);
            var app = Uygulama.Ac(Path.Combine(klasor, "veri.db"), d, sektor.GetType().Assembly);
            // Düğmelerden çıkan hata (kural reddi ya da beklenmeyen) uygulamayı kapatmaz, hata bildirimi olur.
            uyg.DispatcherUnhandledException += (_, e) =>
            {
                app.Bildir("hata", Mesaj(e.Exception));
                e.Handled = true;
            };
            // Kurulum oturumu açar; giriş yalnız kurulu firmada sorulur.
            if (string.IsNullOrEmpty(app.Ayar("firma_adi")) ? !Kurulum(sektor, app) : !Giris(sektor, app)) return 0;
            uyg.ShutdownMode = ShutdownMode.OnMainWindowClose;
            return uyg.Run(new AnaPencere(sektor, app));
        }
        catch (Exception e)
        {
            MessageBox.Show(Mesaj(e), sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    /// Kullanıcıya gösterilecek hata metni: Hata'nın iletisi, beklenmeyen hatada türü de.
    internal static string Mesaj(Exception e) => e is Hata ? e.Message : e.GetType().Name + ": " + e.Message;

    static Window Pencere(string baslik, UIElement icerik, double en) => new()
    {
        Title = baslik,
        Content = new ScrollViewer { Content = icerik, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        Width = en,
        SizeToContent = SizeToContent.Height,
        WindowStartupLocation = WindowStartupLocation.CenterScreen,
        Background = Brushes.WhiteSmoke,
    };

    /// İlk açılış: firma ve yönetici ya da demo firması.
    static bool Kurulum(ArayuzSektoru sektor, Uygulama app)
    {
        var firma = Ui.Metin(sektor.FirmaEtiketi + " adı", null, sektor.FirmaOrnegi, true);
        var ad = Ui.Metin("Yönetici ad soyad", null, null, true);
        var eposta = Ui.Metin("Yönetici e-posta", null, null, true);
        var parola = new PasswordBox { Padding = new Thickness(4, 3, 4, 3) };
        var hata = Ui.Dikey(0);
        Window w = null;
        bool tamam = false;
        void Kur(bool demo)
        {
            hata.Children.Clear();
            string firmaAdi = demo ? sektor.DemoFirmaAdi : firma.Deger;
            if (firmaAdi.Length == 0 || ad.Deger.Length == 0 || eposta.Deger.Length == 0 || parola.Password.Length == 0)
            {
                hata.Children.Add(Ui.Uyari((demo ? "" : sektor.FirmaEtiketi + " adı, ") + "yönetici adı, e-posta ve parola gerekli.", "hata"));
                return;
            }
            try
            {
                app.Db.Islem(() =>
                {
                    app.AyarYaz("firma_adi", firmaAdi);
                    long id = app.KullaniciOlustur(ad.Deger, eposta.Deger, parola.Password, "yonetici", null, null);
                    app.OturumAc(id);
                    if (demo)
                        foreach (var fn in app.Davranis.Demolar) fn(app);
                });
                tamam = true;
                w.Close();
            }
            catch (Exception h)
            {
                hata.Children.Add(Ui.Uyari(Mesaj(h), "hata"));
            }
        }
        var kok = Ui.Dikey(12,
            new TextBlock { Text = sektor.Marka.Ad + " — ilk kurulum", FontSize = 20, FontWeight = FontWeights.SemiBold },
            Ui.Ipucu("Bu bilgisayarda henüz firma yok. Firmanızı kurun ya da örnek verili demo firmasıyla başlayın."),
            firma, ad, eposta, Ui.Dikey(3, Ui.Yazi("Parola", boyut: 12), parola), hata,
            Ui.Dikey(8, Ui.Buton("Firmayı kur", "ana", "onay", () => Kur(false)),
                Ui.Buton("Demo firmasıyla başla (" + sektor.DemoFirmaAdi + ")", "ikincil", "demo", () => Kur(true))));
        kok.Margin = new Thickness(24);
        w = Pencere(sektor.Marka.Ad + " — kurulum", kok, 560);
        w.ShowDialog();
        return tamam;
    }

    /// Giriş penceresi: solda marka, sağda e-posta ve parola.
    static bool Giris(ArayuzSektoru sektor, Uygulama app)
    {
        var m = sektor.Marka;
        var sol = Ui.Dikey(10,
            new TextBlock { Text = m.Ad, FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Brushes.White },
            new TextBlock { Text = m.Slogan, FontSize = 14, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = sektor.GirisBasligi, FontSize = 13, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        foreach (var madde in m.GirisMaddeleri ?? Array.Empty<string>())
        {
            string metin = madde.Contains('|') ? madde[(madde.IndexOf('|') + 1)..] : madde;
            sol.Children.Add(new TextBlock { Text = "• " + metin, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        }
        sol.Children.Add(new TextBlock { Text = m.Sektor + " · sürüm " + m.Surum, Foreground = Brushes.White, Opacity = 0.7, Margin = new Thickness(0, 12, 0, 0) });

        var eposta = Ui.Metin("E-posta");
        var parola = new PasswordBox { Padding = new Thickness(4, 3, 4, 3) };
        var hata = Ui.Dikey(0);
        Window w = null;
        bool tamam = false;
        void Gir()
        {
            hata.Children.Clear();
            if (app.GirisYap(eposta.Deger, parola.Password)) { tamam = true; w.Close(); }
            else hata.Children.Add(Ui.Uyari("E-posta ya da parola hatalı.", "hata"));
        }
        var giris = Ui.Buton("Giriş", "ana", "giris", Gir);
        giris.IsDefault = true;
        var sag = Ui.Dikey(12,
            new TextBlock { Text = app.Ayar("firma_adi"), FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
            eposta, Ui.Dikey(3, Ui.Yazi("Parola", boyut: 12), parola), hata, giris);
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var solKap = new Border { Padding = new Thickness(28), Child = sol };
        solKap.SetResourceReference(Border.BackgroundProperty, "AnaBrush");
        var sagKap = new Border { Padding = new Thickness(28), Child = sag, Background = Brushes.White };
        Grid.SetColumn(sagKap, 1);
        izgara.Children.Add(solKap);
        izgara.Children.Add(sagKap);
        w = Pencere(m.Ad + " — giriş", izgara, 860);
        w.ShowDialog();
        return tamam;
    }

    // ---- ekran görüntüleri ----

    /// Demo firmasını kurar, her ekran senaryosunu klasor/<ad>.png olarak çizer; çizilemeyenlerin sayısını döner.
    public static int Ekranlar(ArayuzSektoru sektor, string klasor)
    {
        int sonuc = 0;
        var is_ = new Thread(() => sonuc = EkranlarSta(sektor, klasor));
        is_.SetApartmentState(ApartmentState.STA);
        is_.Start();
        is_.Join();
        return sonuc;
    }

    static int EkranlarSta(ArayuzSektoru sektor, string klasor)
    {
        var uyg = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        uyg.Resources.MergedDictionaries.Add(Ui.Kaynaklar(sektor.Marka.Renk));
        var app = Baslat.SinamaUygulamasi(sektor);
        var g = new Gorunumler(app);
        Directory.CreateDirectory(klasor);
        int kalan = 0;
        foreach (var s in sektor.EkranSenaryolari(app).ToList())
        {
            try
            {
                Gorunum gr = s.Hedef.StartsWith("s:", StringComparison.Ordinal) ? g.Sayfa(s.Hedef[2..], new SayfaBaglami(s.Parametre))
                    : s.Hedef.StartsWith("v:", StringComparison.Ordinal) ? g.Kayit(s.Hedef[2..], Convert.ToInt64(s.Parametre))
                    : throw new Hata("Bilinmeyen hedef: " + s.Hedef);
                var oge = Cerceve(gr);
                const int en = 1280;
                // İlk yerleşimde SizeChanged'e bağlı öğeler (DengeliIzgara) yüksekliği değiştirebilir: ikinci kez yerleştirilir.
                int boy = 0;
                for (int i = 0; i < 2; i++)
                {
                    oge.Measure(new Size(en, double.PositiveInfinity));
                    boy = (int)Math.Clamp(Math.Ceiling(oge.DesiredSize.Height), 1, 8000);
                    oge.Arrange(new Rect(0, 0, en, boy));
                    oge.UpdateLayout();
                }
                var bmp = new RenderTargetBitmap(en, boy, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(oge);
                var kod = new PngBitmapEncoder();
                kod.Frames.Add(BitmapFrame.Create(bmp));
                string yol = Path.Combine(klasor, s.Ad + ".png");
                using (var f = File.Create(yol)) kod.Save(f);
                Console.WriteLine("ÇİZİLDİ " + yol);
            }
            catch (Exception e)
            {
                kalan++;
                Console.WriteLine("ÇİZİLEMEDİ " + s.Ad + ": " + e.Message);
            }
        }
        return kalan;
    }

    /// Görünümü başlık çubuğuyla birlikte tek öğede toplar.
    internal static FrameworkElement Cerceve(Gorunum g)
    {
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var eylemler = new WrapPanel();
        foreach (var a in g.Aksiyonlar)
        {
            if (a is FrameworkElement f) f.Margin = new Thickness(8, 0, 0, 0);
            eylemler.Children.Add(a);
        }
        DockPanel.SetDock(eylemler, Dock.Right);
        ust.Children.Add(eylemler);
        ust.Children.Add(Ui.Dikey(2,
            new TextBlock { Text = g.Baslik, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
            string.IsNullOrEmpty(g.AltBaslik) ? null : Ui.Ipucu(g.AltBaslik)));
        var kok = new DockPanel { Background = Brushes.WhiteSmoke };
        var ic = new Border { Padding = new Thickness(24), Child = Ui.Dikey(0, ust, g.Icerik) };
        kok.Children.Add(ic);
        return kok;
    }
}

/// Ana pencere: solda gezinme (pano, sayfalar, raporlar, varlıklar), üstte bildirim, ortada geçerli ekran.
sealed class AnaPencere : Window
{
    readonly Uygulama app;
    readonly Gorunumler gorunumler;
    readonly ScrollViewer govde = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly Border bildirim = new() { Visibility = Visibility.Collapsed };
    Func<Gorunum> cizici;
    Gorunum mevcut;

    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        this.app = app;
        gorunumler = new Gorunumler(app);
        Title = sektor.Marka.Ad + " — " + app.Ayar("firma_adi") + " · " + app.Kimlik.Kullanici?.Metin("ad");
        Width = 1360;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.WhiteSmoke;

        var menu = Ui.Dikey(2);
        void Baslik(string metin) => menu.Children.Add(new TextBlock
        {
            Text = metin, FontSize = 11, Foreground = Brushes.White, Opacity = 0.7, Margin = new Thickness(8, 12, 0, 4),
        });
        void Oge(string metin, Action eylem)
        {
            var b = Ui.Buton(metin, "baglanti", null, eylem);
            b.Foreground = Brushes.White;
            b.Margin = new Thickness(8, 2, 8, 2);
            menu.Children.Add(b);
        }
        menu.Children.Add(new TextBlock { Text = sektor.Marka.Ad, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(8, 4, 8, 8) });
        Oge("Pano", () => Goster(gorunumler.Pano));
        if (app.Davranis.Sayfalar.Count > 0) Baslik("SAYFALAR");
        foreach (var ad in Sirali(app.Sema.Sayfalar.Keys, app.Davranis.Sayfalar.Keys))
            Oge(app.Sema.Sayfalar.GetValueOrDefault(ad) ?? ad, () => Gezgin.Sayfa(ad));
        if (app.Davranis.Raporlar.Count > 0) Baslik("RAPORLAR");
        foreach (var ad in Sirali(app.Sema.Raporlar.Keys, app.Davranis.Raporlar.Keys))
            Oge(app.Sema.Raporlar.GetValueOrDefault(ad) ?? ad, () => Gezgin.Sayfa(ad));
        Baslik("KAYITLAR");
        foreach (var v in app.Sema.Varliklar.Values.Where(v => app.Kimlik.Izin(v.Ad, "oku")))
            Oge(v.Baslik, () => Gezgin.Liste(v.Ad));
        var sol = new Border { Child = new ScrollViewer { Content = menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Width = 230 };
        sol.SetResourceReference(Border.BackgroundProperty, "AnaBrush");
        DockPanel.SetDock(sol, Dock.Left);
        DockPanel.SetDock(bildirim, Dock.Top);
        var kok = new DockPanel();
        kok.Children.Add(sol);
        kok.Children.Add(bildirim);
        kok.Children.Add(govde);
        Content = kok;

        Gezgin.AcEylemi = (v, id) => Goster(() => gorunumler.Kayit(v, id));
        Gezgin.FormEylemi = FormGoster;
        Gezgin.SayfaEylemi = (ad, p) =>
        {
            var b = new SayfaBaglami(p);
            b.YenileIstegi = Ciz;
            Goster(() => gorunumler.Sayfa(ad, b));
        };
        Gezgin.ListeEylemi = (v, k) =>
        {
            var kosul = new Kosul();
            foreach (var kv in Cevir.Ciftler(k)) kosul[kv.Key] = kv.Value;
            Goster(() => gorunumler.Liste(v, kosul));
        };
        KayitIslemleri.Duyuldu += (_, _) => { if (mevcut is not { Form: true }) Ciz(); };
        app.Bildirim += (tur, mesaj) => Dispatcher.Invoke(() => Bildir(tur, mesaj));
        Goster(gorunumler.Pano);
    }

    /// Şemadaki sıra, ardından şemada başlığı olmayan kayıtlılar.
    static IEnumerable<string> Sirali(IEnumerable<string> sema, IEnumerable<string> kayitli)
    {
        var k = kayitli.ToList();
        return sema.Where(k.Contains).Concat(k.Where(x => !sema.Contains(x)));
    }

    void Bildir(string tur, string mesaj)
    {
        var u = Ui.Uyari(mesaj, tur);
        var kapat = Ui.Buton("×", "baglanti", null, () => bildirim.Visibility = Visibility.Collapsed);
        DockPanel.SetDock(kapat, Dock.Right);
        var d = new DockPanel { Margin = new Thickness(12, 8, 12, 0) };
        d.Children.Add(kapat);
        d.Children.Add(u);
        bildirim.Child = d;
        bildirim.Visibility = Visibility.Visible;
    }

    void Goster(Func<Gorunum> f)
    {
        cizici = f;
        Ciz();
        govde.ScrollToHome();   // yeni ekran baştan; Yenile/duyuru yerinde kalır
    }

    void Ciz()
    {
        if (cizici == null) return;
        try
        {
            mevcut = cizici();
            govde.Content = Kabuk.Cerceve(mevcut);
        }
        catch (Exception h)
        {
            mevcut = null;
            govde.Content = new Border { Padding = new Thickness(24), Child = Ui.Uyari(Kabuk.Mesaj(h), "hata") };
        }
    }

    /// Genel kayıt formu (yeni ya da düzenleme).
    void FormGoster(string varlik, long? id, object varsayilan)
    {
        Goster(() =>
        {
            var t = app.Varlik(varlik);
            var form = new KayitFormu(app, varlik, id, varsayilan);
            var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
            {
                if (form.Kaydet() is not { } yeni) return;
                Gezgin.Ac(varlik, yeni);
            });
            var vazgec = Ui.Buton("Vazgeç", "hayalet", "kapat", () =>
            {
                if (id is { } i) Gezgin.Ac(varlik, i);
                else Gezgin.Liste(varlik);
            });
            return new Gorunum(id == null ? "Yeni " + t.Tekil.ToLower(new System.Globalization.CultureInfo("tr-TR")) : app.GorunumAdi(varlik, id.Value),
                t.Baslik, form.Icerik, new UIElement[] { vazgec, kaydet }, true);
        });
    }
}
