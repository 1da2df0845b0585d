using System.Text.Json;
using System.Text.Json.Nodes;
using TellaDex.Contracts;
using TellaDex.Platform;

namespace TellaDex.Tests;

public class RoutesTests
{
    /// <summary>A device profile as the website hands it out: three nodes in two countries, the VPN
    /// select group and its verified fallback list.</summary>
    internal static JsonObject Profile(int tokyo = 1, int osaka = 1, int oregon = 1, string oregonType = "hysteria2") => JsonNode.Parse($$"""
        {
          "proxies": [
            {"name": "Tokyo 01", "type": "trojan", "server": "127.0.0.1", "port": {{tokyo}}, "password": "p", "country": "JP", "server_id": "srv-jp-1", "route_id": "jp-1"},
            {"name": "Osaka 01", "type": "vless", "server": "127.0.0.1", "port": {{osaka}}, "uuid": "u", "reality-opts": {"public-key": "k"}, "country": "jp", "server_id": "srv-jp-2", "route_id": "jp-2"},
            {"name": "Oregon 01", "type": "{{oregonType}}", "server": "127.0.0.1", "port": {{oregon}}, "password": "p", "country": "US", "server_id": "srv-us-1", "route_id": "us-1"}
          ],
          "proxy-groups": [
            {"name": "VPN", "type": "select", "proxies": ["Approved", "Tokyo 01"]},
            {"name": "Approved", "type": "fallback", "proxies": ["Tokyo 01", "Oregon 01"], "url": "https://www.gstatic.com/generate_204", "interval": 300}
          ],
          "rules": ["DOMAIN-SUFFIX,example.com,VPN", "IP-CIDR,10.0.0.0/8,DIRECT,no-resolve", "MATCH,VPN"],
          "dns": {"enable": true, "nameserver": ["https://1.1.1.1/dns-query#VPN"]}
        }
        """)!.AsObject();

    [Fact]
    public void ImportedProfileListsItsRoutesAndLoadsBackFromItsEnvelope()
    {
        var file = Path.Combine(Path.GetTempPath(), "telladex-profile-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, Profile().ToJsonString());
        try
        {
            var catalog = new ProfileCatalog();
            catalog.Load(File.ReadAllBytes(file));
            var routes = catalog.Routes.Where(route => !route.IsAutomatic).ToArray();
            Assert.Equal(["Tokyo 01", "Osaka 01", "Oregon 01"], routes.Select(route => route.Id));
            Assert.Equal(["JP", "JP", "US"], routes.Select(route => route.CountryCode));
            Assert.Equal(["Trojan", "REALITY", "Hysteria2"], routes.Select(route => route.Protocol));
            Assert.Equal("us-1", routes[2].RouteId);
            Assert.Single(catalog.Routes, route => route is { IsAutomatic: true, Id: "auto" });

            using var source = JsonDocument.Parse(File.ReadAllBytes(file));
            var envelope = ProfileCatalog.Parse(ProfileCatalog.Persist(source.RootElement));
            Assert.Equal("import", ProfileCatalog.Text(envelope, "source"));
            var restored = new ProfileCatalog();
            restored.Load((JsonObject)envelope["profile"]!);
            Assert.Equal(catalog.Routes, restored.Routes);
            Assert.True(JsonNode.DeepEquals(Profile(), restored.NativeProfile));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void InvalidProfileLeavesTheLoadedOneInPlace()
    {
        var catalog = new ProfileCatalog();
        catalog.Load(Profile());
        var duplicate = Profile();
        duplicate["proxies"]!.AsArray().Add(new JsonObject { ["name"] = "Tokyo 01", ["type"] = "trojan" });
        Assert.Equal("invalid_profile", Assert.Throws<ProfileException>(() => catalog.Load(duplicate)).Code);
        Assert.Equal("invalid_profile", Assert.Throws<ProfileException>(() => catalog.Load("[1]"u8.ToArray())).Code);
        Assert.Equal(4, catalog.Routes.Count);
        catalog.Clear();
        Assert.Equal("profile_missing", Assert.Throws<ProfileException>(() => catalog.NativeProfile).Code);
    }

    [Fact]
    public void SelectingARouteKeepsItOnlyWhileTheProfileOffersIt()
    {
        var catalog = new ProfileCatalog();
        catalog.Load(Profile());
        var options = catalog.ResolveSelection(new ConnectionOptions(), "Oregon 01");
        Assert.Equal("Oregon 01", options.RouteId);
        Assert.Equal("route_not_found", Assert.Throws<ProfileException>(() => catalog.ResolveSelection(options, "Paris 01")).Code);

        // A new download that renames the node keeps the choice through its account route id.
        var previous = catalog.Routes;
        var renamed = Profile();
        renamed["proxies"]![2]!["name"] = "Oregon 01b";
        renamed["proxy-groups"]![1]!["proxies"]![1] = "Oregon 01b";
        catalog.Load(renamed);
        Assert.Equal("Oregon 01b", catalog.ResolveSelection(options, previous).RouteId);
        renamed["proxies"]![2]!["route_id"] = "us-9";
        catalog.Load(renamed);
        Assert.Equal("auto", catalog.ResolveSelection(options, previous).RouteId);
    }
}
