// CY platformunun yerine geçen kısım (stand-in): SQLite erişimi (Microsoft.Data.Sqlite), `?` yer tutucuları, iç içe işlem.
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Ham SQL. Ters tırnaklı adlar ve çıplak `?` yer tutucuları kullanılır; değerler long/double/string/null döner.</summary>
public class Veritabani
{
    readonly SqliteConnection _baglanti;
    int _derinlik;

    internal Veritabani(SqliteConnection baglanti) => _baglanti = baglanti;

    /// <summary>Tırnak ('...', "...", `...`) dışındaki her `?` → @p0, @p1 ...</summary>
    static string YerTutuculari(string sql)
    {
        var sb = new StringBuilder(sql.Length + 16);
        char tirnak = '\0';
        int n = 0;
        foreach (char c in sql)
        {
            if (tirnak != '\0') { if (c == tirnak) tirnak = '\0'; sb.Append(c); }
            else if (c is '\'' or '"' or '`') { tirnak = c; sb.Append(c); }
            else if (c == '?') sb.Append("@p").Append(n++);
            else sb.Append(c);
        }
        return sb.ToString();
    }

    SqliteCommand Komut(string sql, object[] a)
    {
        var k = _baglanti.CreateCommand();
        k.CommandText = YerTutuculari(sql);
        for (int i = 0; i < (a?.Length ?? 0); i++) k.Parameters.AddWithValue("@p" + i, Cevir.DbDegeri(a[i]));
        return k;
    }

    public List<Kayit> Satirlar(string sql, params object[] a)
    {
        using var k = Komut(sql, a);
        using var r = k.ExecuteReader();
        var sonuc = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            sonuc.Add(s);
        }
        return sonuc;
    }

    /// <summary>İlk satır; yoksa null.</summary>
    public Kayit Satir(string sql, params object[] a) => Satirlar(sql, a).FirstOrDefault();

    object Deger(string sql, object[] a)
    {
        using var k = Komut(sql, a);
        var v = k.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    /// <summary>İlk satırın ilk sütunu (yoksa 0).</summary>
    public long DegerTam(string sql, params object[] a) => Cevir.Tam(Deger(sql, a));

    public decimal DegerOndalik(string sql, params object[] a) => Cevir.Ondalik(Deger(sql, a));

    /// <summary>İlk satırın ilk sütunu metin olarak; satır ya da değer yoksa null.</summary>
    public string DegerMetin(string sql, params object[] a)
    {
        var v = Deger(sql, a);
        return v == null ? null : Cevir.Metin(v);
    }

    /// <summary>Etkilenen satır sayısı.</summary>
    public int Calistir(string sql, params object[] a)
    {
        using var k = Komut(sql, a);
        return k.ExecuteNonQuery();
    }

    internal long SonId() => DegerTam("SELECT last_insert_rowid()");

    /// <summary>İşlem; iç içe çağrılar SAVEPOINT olur. Hata olursa yalnız bu düzeyin yaptıkları geri alınır ve hata yükselir.</summary>
    public void Islem(Action a)
    {
        string ad = "sp" + _derinlik;
        Calistir("SAVEPOINT " + ad);
        _derinlik++;
        try
        {
            a();
            _derinlik--;
            Calistir("RELEASE " + ad);
        }
        catch
        {
            _derinlik--;
            try
            {
                Calistir("ROLLBACK TO " + ad);
                Calistir("RELEASE " + ad);
            }
            catch (SqliteException) { }   // SQLite işlemi kendisi bitirdiyse asıl hata yükselsin
            throw;
        }
    }
}
