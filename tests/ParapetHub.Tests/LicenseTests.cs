using System.Runtime.CompilerServices;
using RevitElementHub.Licensing;
using VendorApi;
using Xunit;

namespace ParapetHub.Tests;

/// <summary>The vendor API's stand-in on 127.0.0.1, started once for the run and named to the add-in
/// through PARAPET_API_BASE; the add-in's data folder goes to a fresh temporary folder.</summary>
public static class Vendor
{
    public static VendorApiServer Server { get; private set; }

    [ModuleInitializer]
    internal static void Start()
    {
        string data = Directory.CreateTempSubdirectory("parapet-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", data);
        Server = VendorApiServer.Start();
        Environment.SetEnvironmentVariable("PARAPET_API_BASE", Server.BaseUrl);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { Server.Dispose(); Directory.Delete(data, true); };
    }
}

public class LicenseTests
{
    [Fact]
    public async Task Trial_request_is_refused_by_the_licence_service_with_its_reason()
    {
        var r = await LicenseManager.StartTrialAsync("hub", "someone@example.com");
        Assert.False(r.Ok);
        Assert.Contains("refuses every request", r.Error);
        Assert.Contains("POST /trial", Vendor.Server.Requests);
        Assert.Null(LicenseManager.Current("hub"));
    }

    [Fact]
    public async Task Activation_is_refused_with_its_reason_and_caches_nothing()
    {
        var r = await LicenseManager.ActivateAsync("link", "PARA-1234-5678-9ABC");
        Assert.False(r.Ok);
        Assert.Contains("refuses every request", r.Error);
        Assert.Contains("POST /activate", Vendor.Server.Requests);
        Assert.False(LicenseManager.IsLicensed("link", out _));
    }

    [Fact]
    public async Task Deactivation_is_refused_with_its_reason()
    {
        var r = await LicenseManager.DeactivateAsync("hub");
        Assert.False(r.Ok);
        Assert.Contains("refuses every request", r.Error);
        Assert.Contains("POST /deactivate", Vendor.Server.Requests);
    }

    [Fact]
    public void Each_product_shows_its_status_without_a_licence()
    {
        foreach (var slug in new[] { "hub", "link" })
        {
            Assert.False(LicenseManager.IsLicensed(slug, out string reason));
            Assert.Equal("No license for this app on this computer.", reason);
        }
    }

    [Fact]
    public void Gate_lets_the_free_app_through_and_registers_it_but_stops_a_paid_one()
    {
        Assert.True(LicenseManager.EnsureLicensed("audit", out string reason));
        Assert.Null(reason);
        Assert.NotNull(LicenseManager.Current("audit"));
        Assert.False(LicenseManager.EnsureLicensed("hub", out reason));
        Assert.NotNull(reason);
    }

    [Fact]
    public void Cached_licence_that_does_not_verify_is_refused_with_its_reason()
    {
        string path = Path.Combine(LicenseManager.StorageDir, "licenses", "link.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        long end = DateTimeOffset.UtcNow.AddDays(300).ToUnixTimeSeconds();
        string payload = MiniJson.Serialize(new Dictionary<string, object>
        {
            ["product"] = "link", ["machine"] = LicenseManager.MachineId, ["email"] = "a@example.com",
            ["key"] = "PARA-0000-0000-0000", ["trial"] = false, ["periodEnds"] = end,
        });
        string sig = Convert.ToBase64String(new byte[256]).TrimEnd('=');
        File.WriteAllText(path, MiniJson.Serialize(new Dictionary<string, object> { ["license"] = payload, ["sig"] = sig }));
        try
        {
            Assert.False(LicenseManager.EnsureLicensed("link", out string reason));
            Assert.Contains("not signed by Parapet", reason);
            var info = LicenseManager.Current("link");
            Assert.Equal("a@example.com", info.Email);
            Assert.False(info.IsTrial);
            Assert.Equal(end, new DateTimeOffset(info.PeriodEndsUtc).ToUnixTimeSeconds());
        }
        finally { File.Delete(path); }
    }
}

public class MiniJsonTests
{
    [Fact]
    public void Nested_objects_and_lists_survive_a_round_trip()
    {
        var o = new Dictionary<string, object>
        {
            ["text"] = "quote \" slash \\ line\n é", ["n"] = 5L, ["d"] = 1.5, ["yes"] = true, ["none"] = null,
            ["list"] = new List<object> { 1L, "two", new Dictionary<string, object> { ["empty"] = new List<object>() } },
            ["obj"] = new Dictionary<string, object> { ["deep"] = new Dictionary<string, object> { ["v"] = false } },
        };
        string json = MiniJson.Serialize(o);
        var back = MiniJson.ParseObject(json);
        Assert.Equal(json, MiniJson.Serialize(back));
        Assert.Equal("quote \" slash \\ line\n é", MiniJson.Str(back, "text"));
        Assert.Equal(5, MiniJson.Long(back, "n", 0));
        Assert.Equal("1.5", MiniJson.Str(back, "d"));
        var list = Assert.IsType<List<object>>(back["list"]);
        Assert.Equal(1L, list[0]);
        Assert.Empty(Assert.IsType<List<object>>(((Dictionary<string, object>)list[2])["empty"]));
        Assert.False(MiniJson.Bool(MiniJson.Obj(MiniJson.Obj(back, "obj"), "deep"), "v", true));
        Assert.Equal(7, MiniJson.Long(MiniJson.ParseObject("{\"s\":\"7\"}"), "s", 0));
    }

    [Fact]
    public void Bad_text_gives_null_and_a_null_object_gives_the_defaults()
    {
        foreach (var bad in new[] { null, "", "  ", "[1]", "\"s\"", "{", "{\"a\":}", "{} x", "{'a':1}", "{\"a\":tru}", "{\"a\":\"\\x\"}" })
            Assert.Null(MiniJson.ParseObject(bad));
        Assert.Equal("d", MiniJson.Str(null, "a", "d"));
        Assert.Equal(7, MiniJson.Long(null, "a", 7));
        Assert.True(MiniJson.Bool(null, "a", true));
        Assert.Null(MiniJson.Obj(null, "a"));
        Assert.Equal("d", MiniJson.Str(MiniJson.ParseObject("{\"a\":[1]}"), "a", "d"));
    }
}
