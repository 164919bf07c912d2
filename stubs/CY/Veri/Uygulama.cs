// CY platformunun yerine geçen kısım (stand-in): uygulama — şemadan tablolar, kaydet/sil/bul/listele, ayarlar, kullanıcılar.
using System.IO;
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Bir firmanın verisi: SQLite bağlantısı, şema, sektör davranışı, oturum.</summary>
public class Uygulama
{
    readonly SqliteConnection _baglanti;
    int _kayitDerinligi;
    string _ciktiKlasoru;

    public Davranis Davranis { get; }
    public Sema Sema { get; }
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; }
    public List<(string Tur, string Mesaj)> Bildirimler { get; } = new();
    public event Action<string, string> Bildirim;

    Uygulama(SqliteConnection baglanti, Davranis davranis, Sema sema)
    {
        _baglanti = baglanti;
        Davranis = davranis ?? new Davranis();
        Sema = sema;
        Db = new Veritabani(baglanti);
        Kimlik = new Kimlik(this);
    }

    /// <summary>Veritabanını (":memory:" ya da dosya) açar, şemayı sektör derlemesinden okur, eksik tablo/sütunları kurar.</summary>
    public static Uygulama Ac(string dbYolu, Davranis davranis, Assembly semaKaynagi)
    {
        var sema = Sema.Oku(semaKaynagi);
        var baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbYolu, Pooling = false }.ToString());
        baglanti.Open();
        var app = new Uygulama(baglanti, davranis, sema);
        app.Kur();
        return app;
    }

    // ------------------------------------------------------------------ tablolar

    void Kur()
    {
        // Platformun kendi tabloları; şemadaki alanlar aşağıda eklenir.
        Db.Calistir("CREATE TABLE IF NOT EXISTS `sistem_ayar` (`ad` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Calistir("CREATE TABLE IF NOT EXISTS `sistem_kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad` TEXT, `eposta` TEXT, "
                    + "`parola` TEXT, `rol` TEXT, `aktif` INTEGER, `telefon` TEXT, `not` TEXT)");
        foreach (var v in Sema.Varliklar.Values)
        {
            Tablo(v.Ad, new List<(string, string)>(), v.Alanlar.Values.Select(a => (a.Ad, a.SqlTuru)).ToList());
            foreach (var a in v.Alanlar.Values.Where(a => a.Tur == "iliski"))
                Db.Calistir($"CREATE INDEX IF NOT EXISTS `ix_{v.Ad}_{a.Ad}` ON `{v.Ad}` (`{a.Ad}`)");
            if (v.Kalemler != null)
            {
                Tablo(v.Ad + "_odeme", new List<(string, string)> { ("kayit_id", "INTEGER"), ("sira", "INTEGER") },
                    v.Kalemler.Alanlar.Values.Select(a => (a.Ad, a.SqlTuru)).ToList());
                Db.Calistir($"CREATE INDEX IF NOT EXISTS `ix_{v.Ad}_odeme_kayit` ON `{v.Ad}_odeme` (`kayit_id`)");
            }
        }
    }

    void Tablo(string ad, List<(string Ad, string Tur)> sabit, List<(string Ad, string Tur)> alanlar)
    {
        var hepsi = sabit.Concat(alanlar.Where(a => !sabit.Any(s => s.Ad == a.Ad) && a.Ad != "id")).ToList();
        Db.Calistir($"CREATE TABLE IF NOT EXISTS `{ad}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT"
                    + string.Concat(hepsi.Select(s => $", `{s.Ad}` {s.Tur}")) + ")");
        var mevcut = Db.Satirlar($"PRAGMA table_info(`{ad}`)").Select(r => r.Metin("name")).ToHashSet();
        foreach (var s in hepsi.Where(s => !mevcut.Contains(s.Ad)))
            Db.Calistir($"ALTER TABLE `{ad}` ADD COLUMN `{s.Ad}` {s.Tur}");
    }

    public VarlikTanimi Varlik(string ad) =>
        Sema.Varliklar.TryGetValue(ad ?? "", out var v) ? v : throw new Hata("Bilinmeyen varlık: " + ad);

    // ------------------------------------------------------------------ kaydet / sil

    /// <summary>id null → ekler; değilse yalnız verilen alanları günceller. Tek işlemde: birleştir → şema denetimi →
    /// KaydetOnce → yaz (numara alanları dahil) → ödeme kalemleri (verildiyse değiştirir) → KaydetSonra.</summary>
    public long Kaydet(string varlik, Kayit v, long? id = null, IEnumerable<Kayit> odeme = null, KaydetSecenek secenek = null)
    {
        var vt = Varlik(varlik);
        long sonuc = 0;
        _kayitDerinligi++;
        try
        {
            Db.Islem(() =>
            {
                Kayit eski = null;
                if (id.HasValue) eski = Bul(varlik, id.Value) ?? throw new Hata(vt.Tekil + " bulunamadı (#" + id.Value + ").");
                var yeni = eski == null ? new Kayit() : new Kayit(eski);
                if (v != null)
                    foreach (var kv in v)
                        if (kv.Key != "id") yeni[kv.Key] = kv.Value;
                if (varlik == "sistem_kullanici" && v != null && !Cevir.Bos(v["parola"])) yeni["parola"] = ParolaOzeti(Cevir.Metin(v["parola"]));

                var hatalar = new Dictionary<string, string>();
                Hazirla(vt.Alanlar, yeni, hatalar, eski == null ? null : v);
                if (eski == null)
                    foreach (var a in vt.Alanlar.Values)
                        if (a.Zorunlu && a.Tur != "numara" && Cevir.Bos(yeni[a.Ad]) && !hatalar.ContainsKey(a.Ad))
                            hatalar[a.Ad] = a.Etiket + " zorunludur.";
                List<Kayit> kalemler = null;
                if (vt.Kalemler != null)
                {
                    kalemler = odeme != null ? odeme.Select(k => new Kayit(k)).ToList()
                             : eski != null ? Kalemler(varlik, eski.Id) : new List<Kayit>();
                    if (odeme != null)
                        for (int i = 0; i < kalemler.Count; i++)
                        {
                            var kh = new Dictionary<string, string>();
                            Hazirla(vt.Kalemler.Alanlar, kalemler[i], kh, null);
                            foreach (var a in vt.Kalemler.Alanlar.Values)
                                if (a.Zorunlu && Cevir.Bos(kalemler[i][a.Ad])) kh.TryAdd(a.Ad, a.Etiket + " zorunludur.");
                            foreach (var h in kh) hatalar[$"kalem{i + 1}.{h.Key}"] = $"{i + 1}. kalem: {h.Value}";
                        }
                }
                if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);

                foreach (var fn in Davranis.KaydetOnceler.GetValueOrDefault(varlik) ?? new()) fn(yeni, eski, this, kalemler);

                Hazirla(vt.Alanlar, yeni, hatalar, null);
                if (kalemler != null && odeme != null) foreach (var k in kalemler) Hazirla(vt.Kalemler.Alanlar, k, hatalar, null);
                if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
                if (eski == null)
                    foreach (var a in vt.Alanlar.Values.Where(a => a.Tur == "numara" && Cevir.Bos(yeni[a.Ad])))
                        yeni[a.Ad] = Numara(varlik, a);

                var alanlar = vt.Alanlar.Keys.Where(k => k != "id").ToList();
                var degerler = alanlar.Select(k => yeni[k]).ToList();
                if (eski == null)
                {
                    Db.Calistir($"INSERT INTO `{varlik}` (" + string.Join(", ", alanlar.Select(k => $"`{k}`")) + ") VALUES ("
                                + string.Join(", ", alanlar.Select(_ => "?")) + ")", degerler.ToArray());
                    sonuc = Db.SonId();
                }
                else
                {
                    sonuc = eski.Id;
                    degerler.Add(sonuc);
                    if (alanlar.Count > 0)
                        Db.Calistir($"UPDATE `{varlik}` SET " + string.Join(", ", alanlar.Select(k => $"`{k}` = ?")) + " WHERE `id` = ?", degerler.ToArray());
                }
                yeni["id"] = sonuc;

                if (odeme != null && vt.Kalemler != null)
                {
                    Db.Calistir($"DELETE FROM `{varlik}_odeme` WHERE `kayit_id` = ?", sonuc);
                    var ka = vt.Kalemler.Alanlar.Keys.Where(k => k is not ("id" or "kayit_id" or "sira")).ToList();
                    for (int i = 0; i < kalemler.Count; i++)
                    {
                        var p = new List<object> { sonuc, i + 1 };
                        p.AddRange(ka.Select(k => kalemler[i][k]));
                        Db.Calistir($"INSERT INTO `{varlik}_odeme` (`kayit_id`, `sira`" + string.Concat(ka.Select(k => $", `{k}`")) + ") VALUES (?, ?"
                                    + string.Concat(ka.Select(_ => ", ?")) + ")", p.ToArray());
                        kalemler[i]["kayit_id"] = sonuc;
                        kalemler[i]["sira"] = (long)(i + 1);
                    }
                }

                foreach (var fn in Davranis.KaydetSonralar.GetValueOrDefault(varlik) ?? new()) fn(yeni, eski, this, kalemler);
            });
        }
        finally { _kayitDerinligi--; }
        if (_kayitDerinligi == 0 && secenek?.Sessiz != true) Bildir("basari", vt.Tekil + " kaydedildi.");
        return sonuc;
    }

    /// <summary>Şema alanlarının değerlerini saklama türüne çevirir; hatalı değerleri toplar.
    /// <paramref name="verilen"/> null değilse yalnız onda bulunan alanların hataları sayılır (güncelleme).</summary>
    static void Hazirla(Dictionary<string, AlanTanimi> tanimlar, Kayit k, Dictionary<string, string> hatalar, Kayit verilen)
    {
        foreach (var a in tanimlar.Values)
        {
            if (a.Ad == "id" || !k.ContainsKey(a.Ad)) continue;
            var deger = k[a.Ad];
            string hata = null;
            if (Cevir.Bos(deger)) deger = null;
            else if (a.Sayisal || a.Tur is "tam" or "iliski")
            {
                if (!Cevir.OndalikDene(deger, out var d)) hata = a.Etiket + " sayı olmalı.";
                else deger = a.Sayisal ? d : (object)(long)Math.Round(d, MidpointRounding.AwayFromZero);
            }
            else if (a.Tur == "bool") deger = Cevir.Bool(deger) ? 1L : 0L;
            else if (a.Tur == "tarih")
            {
                var t = deger is DateTime dt ? Cevir.Metin(dt.Date) : Alan.TarihCoz(Cevir.Metin(deger));
                if (t == null) hata = a.Etiket + " geçerli bir tarih değil: " + Cevir.Metin(deger);
                else deger = t;
            }
            else if (a.Tur is "secim" or "coklu_secim")
            {
                var kodlar = a.Tur == "secim" ? new[] { Cevir.Metin(deger) }
                    : Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var yanlis = a.Secenekler.Count == 0 ? null : kodlar.FirstOrDefault(c => !a.Secenekler.ContainsKey(c));
                if (yanlis != null) hata = a.Etiket + " için geçersiz seçim: " + yanlis;
                else deger = string.Join(",", kodlar);
            }
            else deger = Cevir.Metin(deger);
            if (hata == null) k[a.Ad] = deger;
            else if (verilen == null || verilen.ContainsKey(a.Ad)) hatalar[a.Ad] = hata;
        }
    }

    /// <summary>Önek + 5 haneli sıra: STS-00001 (aynı önekli en büyük numaranın bir fazlası).</summary>
    string Numara(string varlik, AlanTanimi a)
    {
        var onek = a.Onek ?? "";
        long son = 0;
        foreach (var r in Db.Satirlar($"SELECT `{a.Ad}` AS n FROM `{varlik}` WHERE SUBSTR(`{a.Ad}`, 1, ?) = ?", onek.Length, onek))
            if (long.TryParse(r.Metin("n")[onek.Length..], out var x) && x > son) son = x;
        return onek + (son + 1).ToString("00000");
    }

    /// <summary>SilOnce → kayıt ve kalemleri silinir → SilSonra; tek işlemde.</summary>
    public void Sil(string varlik, long id)
    {
        var vt = Varlik(varlik);
        _kayitDerinligi++;
        try
        {
            Db.Islem(() =>
            {
                var k = Bul(varlik, id) ?? throw new Hata(vt.Tekil + " bulunamadı (#" + id + ").");
                foreach (var fn in Davranis.SilOnceler.GetValueOrDefault(varlik) ?? new()) fn(k, this);
                if (vt.Kalemler != null) Db.Calistir($"DELETE FROM `{varlik}_odeme` WHERE `kayit_id` = ?", id);
                Db.Calistir($"DELETE FROM `{varlik}` WHERE `id` = ?", id);
                foreach (var fn in Davranis.SilSonralar.GetValueOrDefault(varlik) ?? new()) fn(k, this);
            });
        }
        finally { _kayitDerinligi--; }
        if (_kayitDerinligi == 0) Bildir("basari", vt.Tekil + " silindi.");
    }

    // ------------------------------------------------------------------ okuma

    /// <summary>Saklanan satır; yoksa null.</summary>
    public Kayit Bul(string varlik, long id)
    {
        Varlik(varlik);
        return Db.Satir($"SELECT * FROM `{varlik}` WHERE `id` = ?", id);
    }

    /// <summary>Saklanan satırlar (sanal alan yok).</summary>
    public List<Kayit> Listele(string varlik, Kosul kosul = null, string orderBy = null, int limit = 0) =>
        Sorgula(varlik, new[] { kosul }, orderBy, limit);

    List<Kayit> Sorgula(string varlik, IEnumerable<Kosul> kosullar, string orderBy, int limit)
    {
        var vt = Varlik(varlik);
        var p = new List<object>();
        var sql = $"SELECT * FROM `{varlik}` WHERE " + Kosul.Sql(kosullar, p)
                  + " ORDER BY " + (string.IsNullOrWhiteSpace(orderBy) ? vt.Sira ?? "id DESC" : orderBy)
                  + (limit > 0 ? " LIMIT " + limit : "");
        return Db.Satirlar(sql, p.ToArray());
    }

    /// <summary>Kabuğun listesi: koşul VE geçerli kullanıcının her ListeKosul'u; her satıra Sanal alanlar ve "_renk" (SatirRengi).</summary>
    public List<Kayit> ListeGorunumu(string varlik, Kosul kosul = null, string orderBy = null, int limit = 0)
    {
        var kosullar = new List<Kosul> { kosul };
        foreach (var fn in Davranis.ListeKosullari.GetValueOrDefault(varlik) ?? new()) kosullar.Add(fn(this));
        var satirlar = Sorgula(varlik, kosullar, orderBy, limit);
        var sanallar = Davranis.Sanallar.GetValueOrDefault(varlik);
        var renkler = Davranis.SatirRenkleri.GetValueOrDefault(varlik);
        foreach (var s in satirlar)
        {
            if (sanallar != null) foreach (var kv in sanallar) s[kv.Key] = kv.Value(s, this);
            if (renkler != null) s["_renk"] = renkler.Select(fn => fn(s, this)).FirstOrDefault(r => r != null);
        }
        return satirlar;
    }

    /// <summary>Kaydın ödeme kalemleri (sıra ile).</summary>
    public List<Kayit> Kalemler(string varlik, long id) =>
        Varlik(varlik).Kalemler == null ? new List<Kayit>()
            : Db.Satirlar($"SELECT * FROM `{varlik}_odeme` WHERE `kayit_id` = ? ORDER BY `sira`, `id`", id);

    /// <summary>Yeni kayıt formu: şema varsayılanları + Davranis.Varsayilan + çağıranın nesnesi/sözlüğü.</summary>
    public Kayit YeniKayitVarsayilan(string varlik, object ek = null)
    {
        var k = new Kayit();
        foreach (var a in Varlik(varlik).Alanlar.Values.Where(a => a.Varsayilan != null)) k[a.Ad] = a.Varsayilan;
        foreach (var kv in Davranis.Varsayilanlar.GetValueOrDefault(varlik) ?? new()) k[kv.Key] = kv.Value(this);
        foreach (var e in Cevir.Ciftler(ek)) k[e.Key] = e.Value;
        return k;
    }

    // ------------------------------------------------------------------ ayarlar

    public string Ayar(string ad, string varsayilan = null) =>
        Db.DegerMetin("SELECT `deger` FROM `sistem_ayar` WHERE `ad` = ?", ad) ?? varsayilan;

    public void AyarYaz(string ad, object deger) =>
        Db.Calistir("INSERT INTO `sistem_ayar` (`ad`, `deger`) VALUES (?, ?) ON CONFLICT(`ad`) DO UPDATE SET `deger` = excluded.`deger`",
            ad, deger == null ? null : Cevir.Metin(deger));

    /// <summary>"sektor_" + ad ayarı (metin) ya da varsayılan.</summary>
    public object SektorAyar(string ad, object varsayilan) => (object)Ayar("sektor_" + ad) ?? varsayilan;

    // ------------------------------------------------------------------ kullanıcılar

    const int Tur = 100_000;

    static string Ozet(string parola, byte[] tuz, int tur) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(parola, tuz, tur, HashAlgorithmName.SHA256, 32));

    static string ParolaOzeti(string parola)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        return $"pbkdf2-sha256${Tur}${Convert.ToBase64String(tuz)}${Ozet(parola, tuz, Tur)}";
    }

    /// <summary>Kullanıcı açar (parola PBKDF2-SHA256 ile özetlenir); id döner.</summary>
    public long KullaniciOlustur(string ad, string eposta, string parola, string rol, string telefon, string not)
    {
        Dogrula(!string.IsNullOrWhiteSpace(ad), "Kullanıcının adı boş olamaz.");
        Dogrula(!string.IsNullOrWhiteSpace(eposta), "E-posta boş olamaz.");
        Dogrula(!string.IsNullOrEmpty(parola), "Parola boş olamaz.");
        Dogrula(Sema.Roller.Count == 0 || Sema.Roller.ContainsKey(rol ?? ""), "Bilinmeyen rol: " + rol);
        eposta = eposta.Trim();
        Dogrula(Db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici` WHERE lower(`eposta`) = lower(?)", eposta) == 0,
            "Bu e-posta ile bir kullanıcı zaten var: " + eposta);
        Db.Calistir("INSERT INTO `sistem_kullanici` (`ad`, `eposta`, `parola`, `rol`, `aktif`, `telefon`, `not`) VALUES (?, ?, ?, ?, 1, ?, ?)",
            ad.Trim(), eposta, ParolaOzeti(parola), rol, telefon, not);
        return Db.SonId();
    }

    /// <summary>E-posta ve parola doğruysa (ve kullanıcı etkinse) oturumu açar.</summary>
    public bool GirisYap(string eposta, string parola)
    {
        var k = Db.Satir("SELECT * FROM `sistem_kullanici` WHERE lower(`eposta`) = lower(?)", (eposta ?? "").Trim());
        if (k == null || !k.Bool("aktif") || parola == null) return false;
        var p = k.Metin("parola").Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2-sha256" || !int.TryParse(p[1], out var tur)) return false;
        var beklenen = Convert.FromBase64String(p[3]);
        var bulunan = Convert.FromBase64String(Ozet(parola, Convert.FromBase64String(p[2]), tur));
        if (!CryptographicOperations.FixedTimeEquals(beklenen, bulunan)) return false;
        OturumAc(k.Id);
        return true;
    }

    public void OturumAc(long kullaniciId)
    {
        var k = Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `id` = ?", kullaniciId) ?? throw new Hata("Kullanıcı bulunamadı.");
        k.Remove("parola");
        Kimlik.Kullanici = k;
    }

    public string KullaniciAdi(long id) => Db.DegerMetin("SELECT `ad` FROM `sistem_kullanici` WHERE `id` = ?", id) ?? "";

    // ------------------------------------------------------------------ gösterim

    /// <summary>Şemanın "gorunum" şablonundan ad: "{plaka} {marka} {model}".</summary>
    public string GorunumAdi(string varlik, long id) => id == 0 ? "" : GorunumAdi(varlik, Bul(varlik, id));

    public string GorunumAdi(string varlik, Kayit k)
    {
        if (k == null) return "";
        var vt = Varlik(varlik);
        var ad = string.IsNullOrEmpty(vt.Gorunum) ? "" : Regex.Replace(vt.Gorunum, @"\{(\w+)\}", m =>
            vt.Alanlar.GetValueOrDefault(m.Groups[1].Value)?.Tur == "tarih" ? Tr.TarihBicim(k[m.Groups[1].Value]) : Goster(varlik, m.Groups[1].Value, k[m.Groups[1].Value]));
        ad = Regex.Replace(ad, @"\s+", " ").Trim();
        return ad.Length > 0 ? ad : vt.Tekil + " #" + k.Id;
    }

    /// <summary>Seçim alanında seçeneğin etiketi; diğerlerinde düz metin.</summary>
    public string Goster(string varlik, string alan, object deger)
    {
        var vt = Varlik(varlik);
        var a = vt.Alanlar.GetValueOrDefault(alan) ?? vt.Kalemler?.Alanlar.GetValueOrDefault(alan);
        var metin = Cevir.Metin(deger);
        if (a == null || a.Secenekler.Count == 0 || metin.Length == 0) return metin;
        return string.Join(", ", metin.Split(',', StringSplitOptions.TrimEntries).Select(c => a.Secenekler.GetValueOrDefault(c) ?? c));
    }

    public void Bildir(string tur, string mesaj)
    {
        Bildirimler.Add((tur, mesaj));
        Bildirim?.Invoke(tur, mesaj);
    }

    /// <summary>Koşul tutmazsa Hata (mesajı kullanıcıya gösterilir).</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Hata(mesaj);
    }

    /// <summary>Belgelerin ve dışa aktarımların yazıldığı klasör (Belgeler/GaleriKar; olmazsa geçici klasör).</summary>
    public string CiktiKlasoru
    {
        get
        {
            if (_ciktiKlasoru != null) return _ciktiKlasoru;
            foreach (var kok in new[] { Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.GetTempPath() })
            {
                if (string.IsNullOrEmpty(kok)) continue;
                try { return _ciktiKlasoru = Directory.CreateDirectory(Path.Combine(kok, "GaleriKar")).FullName; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            return _ciktiKlasoru = Path.GetTempPath();
        }
        set => _ciktiKlasoru = value;
    }
}

/// <summary>Oturumdaki kullanıcı ve yetkileri.</summary>
public class Kimlik
{
    readonly Uygulama _app;

    internal Kimlik(Uygulama app) => _app = app;

    /// <summary>Kullanıcı satırı (parolasız); oturum yoksa null.</summary>
    public Kayit Kullanici { get; internal set; }

    public string Rol => Kullanici?.Metin("rol") ?? "";

    public bool Yonetici => Rol == "yonetici";

    /// <summary>Rol listedeyse; yönetici her rol denetimini geçer.</summary>
    public bool RolIzinli(string[] roller) => Yonetici || (Kullanici != null && roller != null && roller.Contains(Rol));

    /// <summary>Şemadaki izin: tur "oku" için oku/yaz, "yaz" için yaz gerekir.</summary>
    public bool Izin(string varlik, string tur)
    {
        if (Kullanici == null || !_app.Sema.Varliklar.TryGetValue(varlik, out var vt)) return false;
        if (vt.Izinler.Count == 0) return true;
        var seviye = vt.Izinler.GetValueOrDefault(Rol) ?? (Yonetici ? "yaz" : "yok");
        return tur == "yaz" ? seviye == "yaz" : seviye is "oku" or "yaz";
    }
}
