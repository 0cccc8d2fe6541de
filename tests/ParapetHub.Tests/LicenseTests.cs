/*
 * Tests licence handling against a vendor API server started once per run, with the add-in's data
 * folder moved to a fresh temporary folder. With no licence stored, the server refuses trial,
 * activation and deactivation. Paid products stay locked with a fixed reason, and a free product
 * passes the gate. A licence file written by hand is read back by Current even though the gate
 * refuses it.
 */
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
        // This runs before any test, since a module initializer runs when the assembly loads.
        string data = Directory.CreateTempSubdirectory("parapet-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", data);
        Server = VendorApiServer.Start();
        Environment.SetEnvironmentVariable("PARAPET_API_BASE", Server.BaseUrl);
        // On process exit the server is disposed and the temporary folder is deleted with its
        // contents.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { Server.Dispose(); Directory.Delete(data, true); };
    }
}

public class LicenseTests
{
    [Fact]
    public async Task Trial_activation_and_deactivation_refused_by_the_vendor_leave_no_licence_and_hub_and_link_locked()
    {
        Assert.False((await LicenseManager.StartTrialAsync("hub", "someone@example.com")).Ok);
        Assert.False((await LicenseManager.ActivateAsync("link", "PARA-1234-5678-9ABC")).Ok);
        Assert.False((await LicenseManager.DeactivateAsync("hub")).Ok);
        foreach (var slug in new[] { "hub", "link" })
        {
            Assert.Null(LicenseManager.Current(slug));
            Assert.False(LicenseManager.IsLicensed(slug, out _));
        }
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
        // "audit" is let through and registered, so Current returns info for it afterwards.
        Assert.True(LicenseManager.EnsureLicensed("audit", out string reason));
        Assert.Null(reason);
        Assert.NotNull(LicenseManager.Current("audit"));
        Assert.False(LicenseManager.EnsureLicensed("hub", out reason));
        Assert.NotNull(reason);
    }

    [Fact]
    public void Cached_licence_that_does_not_verify_is_refused_with_its_reason()
    {
        // The licence file sits under StorageDir; the payload is JSON serialised to a string and
        // stored beside a signature.
        string path = Path.Combine(LicenseManager.StorageDir, "licenses", "link.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        long end = DateTimeOffset.UtcNow.AddDays(300).ToUnixTimeSeconds();
        string payload = MiniJson.Serialize(new Dictionary<string, object>
        {
            ["product"] = "link", ["machine"] = LicenseManager.MachineId, ["email"] = "a@example.com",
            ["key"] = "PARA-0000-0000-0000", ["trial"] = false, ["periodEnds"] = end,
        });
        // Base64 of a fixed byte array, with the trailing '=' padding trimmed.
        string sig = Convert.ToBase64String(new byte[256]).TrimEnd('=');
        File.WriteAllText(path, MiniJson.Serialize(new Dictionary<string, object> { ["license"] = payload, ["sig"] = sig }));
        // The file is removed afterwards, so later tests, which run one at a time, start again
        // without a licence.
        try
        {
            Assert.False(LicenseManager.EnsureLicensed("link", out string reason));
            Assert.Contains("not signed by Parapet", reason);
            // Though the licence is refused, its cached fields still read back through Current.
            var info = LicenseManager.Current("link");
            Assert.Equal("a@example.com", info.Email);
            Assert.False(info.IsTrial);
            Assert.Equal(end, new DateTimeOffset(info.PeriodEndsUtc).ToUnixTimeSeconds());
        }
        finally { File.Delete(path); }
    }
}
