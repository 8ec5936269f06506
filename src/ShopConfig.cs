/*
 * Supplies the shop name, address and phone, stored in shop.json beside the executable. Load
 * prefers the signed-in session's shop and writes it to the file. Otherwise it reads the file,
 * creating it with sample values when it is absent.
 */
using System;
using System.IO;
using System.Text.Json;
using WPFPasterEditor;

public class ShopConfig
{
    /// <summary>
    /// The lower-case property names are written to JSON unchanged and read back case-sensitively,
    /// so the file's keys must keep this casing.
    /// </summary>
    public string supermarket { get; set; }
    public string address { get; set; }
    public string phone { get; set; }
    private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shop.json");

    // 如果文件不存在，自动创建默认配置
    public static ShopConfig Load()
    {
        try
        {
            // 优先使用登录账号配置的门店信息
            var session = App.CurrentSession;
            if (session != null && !string.IsNullOrWhiteSpace(session.ShopName))
            {
                var sessionConfig = new ShopConfig
                {
                    supermarket = session.ShopName ?? "",
                    address = session.ShopAddress ?? "",
                    phone = session.ShopPhone ?? ""
                };
                // A failed write is ignored here, so the session values are still returned.
                try { Save(sessionConfig); } catch { }
                return sessionConfig;
            }

            if (!System.IO.File.Exists(FilePath))
            {
                var cfg = new ShopConfig
                {
                    supermarket = "TIENDA MODELO",
                    address = "Calle Ejemplo 100",
                    phone = "5550100000"
                };
                // An error from Save here reaches the outer catch, which returns an empty config
                // instead of these sample values.
                Save(cfg);
                return cfg;
            }
            return System.Text.Json.JsonSerializer.Deserialize<ShopConfig>(System.IO.File.ReadAllText(FilePath));
        }
        catch { return new ShopConfig(); }
    }

    public static void SetFromSession(SessionInfo session)
    {
        // Unlike Load, this writes even when ShopName is blank, and write errors propagate to the
        // caller.
        if (session == null) return;
        Save(new ShopConfig
        {
            supermarket = session.ShopName ?? "",
            address = session.ShopAddress ?? "",
            phone = session.ShopPhone ?? ""
        });
    }

    public static void Save(ShopConfig config)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        System.IO.File.WriteAllText(FilePath, json);
    }
}
