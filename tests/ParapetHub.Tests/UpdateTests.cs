/*
 * Covers update checks, saved update settings, ribbon layout parsing and ribbon sync against
 * Vendor.Server, whose requests are logged and counted. UpdateService and its Settings are static,
 * so the first test sets AutoUpdate and LastCheckUtc itself before each check. The update and
 * layout answers from this server fail their signature check, so the tests expect refusals and
 * nothing cached.
 */
using System.Reflection;
using RevitElementHub.Licensing;
using RevitElementHub.Ribbon;
using RevitElementHub.Updates;
using Xunit;

namespace ParapetHub.Tests;

public class UpdateTests
{
    /// <summary>
    /// Counts logged requests whose text starts with GET and the path, so a request with a query
    /// string still counts.
    /// </summary>
    static int Asked(string path) => Vendor.Server.Requests.Count(r => r.StartsWith("GET " + path));

    [Fact]
    public async Task Update_check_against_the_stand_in_is_refused_and_automatic_checks_keep_their_rules()
    {
        UpdateService.Settings.AutoUpdate = false;
        await UpdateService.CheckAsync(manual: false);
        Assert.Equal(UpdateState.Disabled, UpdateService.State);
        Assert.Equal("Automatic updates are off", UpdateService.StatusTitle);
        // With automatic updates off, an automatic check stops before sending any request and only
        // sets the state and the title.
        Assert.Equal(0, Asked("/updates"));

        UpdateService.Settings.AutoUpdate = true;
        // A check ten minutes ago stops the automatic check from asking again.
        UpdateService.Settings.LastCheckUtc = DateTime.UtcNow.AddMinutes(-10);
        await UpdateService.CheckAsync(manual: false);
        Assert.Equal(0, Asked("/updates"));

        // A manual check ignores that interval and asks once. The badly signed answer sets Error
        // and leaves no available version.
        await UpdateService.CheckAsync(manual: true);
        Assert.Equal(1, Asked("/updates"));
        Assert.Equal(UpdateState.Error, UpdateService.State);
        Assert.Equal("Could not check for updates", UpdateService.StatusTitle);
        Assert.Contains("not signed correctly", UpdateService.StatusDetail);
        Assert.Null(UpdateService.AvailableVersion);
    }

    [Fact]
    public void Settings_survive_a_save_and_a_bad_file_gives_the_defaults()
    {
        var s = new UpdateSettings { AutoUpdate = false, LastCheckUtc = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc), LastSeenVersion = "1.2.3" };
        s.Save();
        var back = UpdateSettings.Load();
        Assert.False(back.AutoUpdate);
        Assert.Equal(s.LastCheckUtc, back.LastCheckUtc);
        Assert.Equal("1.2.3", back.LastSeenVersion);

        string path = Path.Combine(LicenseManager.StorageDir, "settings.json");
        // A settings file that is not JSON makes Load fall back to the defaults. The file is then
        // deleted so that later loads read a clean state.
        File.WriteAllText(path, "{ not json");
        back = UpdateSettings.Load();
        File.Delete(path);
        Assert.True(back.AutoUpdate);
        Assert.Equal(DateTime.MinValue, back.LastCheckUtc);
        Assert.Null(back.LastSeenVersion);
    }

    [Fact]
    public void Ribbon_layout_refuses_newer_schemas_and_gates_items_by_version_and_revit()
    {
        // A schema newer than supported and text that is not JSON both give null rather than a
        // partial layout.
        Assert.Null(RibbonSpec.Parse("{\"schema\":2,\"panels\":[{\"id\":\"apps\"}]}"));
        Assert.Null(RibbonSpec.Parse("not json"));
        var spec = RibbonSpec.Parse(@"{""revision"":""r7"",""panels"":[{""title"":""no id""},
            {""id"":""apps"",""hidden"":true,""items"":[
              {""type"":""separator""}, {""text"":""no id""},
              {""id"":""old"",""url"":""https://x.example"",""maxVersion"":""0.9""},
              {""id"":""new"",""url"":""https://x.example"",""minVersion"":""99.0""},
              {""id"":""odd"",""url"":""https://x.example"",""minVersion"":""soon"",""hidden"":true},
              {""id"":""cmd"",""command"":""RevitElementHub.App""},
              {""id"":""gone"",""command"":""RevitElementHub.Nope""},
              {""id"":""menu"",""type"":""pulldown"",""items"":[{""id"":""m1"",""url"":""https://x.example"",""minRevit"":3000}]}]}]}");
        Assert.Equal("r7", spec.Revision);
        var panel = Assert.Single(spec.Panels);
        Assert.True(panel.Hidden);
        // Panels and items without an id are dropped, except separators, which keep a null id; the
        // order of items is kept.
        Assert.Equal(new[] { null, "old", "new", "odd", "cmd", "gone", "menu" }, panel.Items.Select(i => i.Id));
        Assert.True(panel.Items.Single(i => i.Id == "odd").Hidden);
        // Separators always apply. old fails its maxVersion and new its minVersion, while an
        // unreadable minVersion does not gate. A command applies only if its class exists, and a
        // pulldown whose only child needs a later Revit does not apply. Hidden plays no part here.
        Assert.Equal(new[] { true, false, false, true, true, false, false }, panel.Items.Select(RibbonSpec.Applies));
    }

    [Fact]
    public async Task Ribbon_sync_refuses_the_unsigned_layout_and_fetches_icons_only_over_https_within_the_cap()
    {
        // The signature check fails before anything is written, so no layout cache file appears.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(RibbonSync.SyncAsync);
        Assert.Contains("not signed correctly", refused.Message);
        Assert.False(File.Exists(RibbonSpec.CachePath));

        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0 };
        Vendor.Server.Files["icon.png"] = png;
        Vendor.Server.Files["big.png"] = png.Concat(new byte[70000]).ToArray();
        Directory.CreateDirectory(RibbonSpec.IconCacheDir);
        var cacheOne = typeof(RibbonSync).GetMethod("CacheOneAsync", BindingFlags.NonPublic | BindingFlags.Static);
        // CacheOneAsync is private, so reflection passes it an id, a URL and a size. For this
        // server URL it sends no request and writes no plain16.png, the https-only rule named in
        // the test.
        await (Task)cacheOne.Invoke(null, new object[] { "plain", Vendor.Server.BaseUrl + "/files/icon.png", 16 });
        Assert.Equal(0, Asked("/files/icon.png"));
        Assert.False(File.Exists(Path.Combine(RibbonSpec.IconCacheDir, "plain16.png")));

        // The cap is 65536 bytes, so big.png, at 70010 bytes, is refused. The 10-byte icon comes
        // back intact from the same URL that CacheOneAsync skipped, so the https rule is applied
        // in the caching step.
        var tooBig = await Assert.ThrowsAsync<InvalidOperationException>(() => SignedFetch.GetBytesAsync(Vendor.Server.BaseUrl + "/files/big.png", 65536));
        Assert.StartsWith("File too large", tooBig.Message);
        Assert.Equal(png, await SignedFetch.GetBytesAsync(Vendor.Server.BaseUrl + "/files/icon.png", 65536));
    }
}
