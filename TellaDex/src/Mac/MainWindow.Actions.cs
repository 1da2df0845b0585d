/*
 * Handlers that turn user actions on routes and mesh members into calls on the shared client,
 * mostly through RunAsync. A layout routine scales the hero card's text and connect button to the
 * card's size. Selecting a route also updates the cached render snapshot and persists the choice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TellaDex.Contracts;

namespace TellaDex.Mac;

public sealed partial class MainWindow : Window
{
    private async Task SelectRouteAsync(string routeId)
    {
        // First throws if routeId is not in Routes, so callers must pass a known id.
        var route = Routes.First(r => r.Id == routeId);
        client.Route = route.Id;
        client.Protocol = "auto";
        // Automatic routes and routes with an empty country code use region auto; every other
        // route uses its own country code.
        client.Region = route.IsAutomatic || route.CountryCode == "" ? "auto" : route.CountryCode;
        if (renderSnapshot is not null)
            renderSnapshot = renderSnapshot with { Options = renderSnapshot.Options with { RouteId = route.Id } };
        await PersistSelectionAsync();
    }

    private async void ToggleFavorite(RouteInfo route)
    {
        // If Add reports the id was already present, it is removed instead, so each call flips
        // membership.
        if (!client.Preferences.Favorites.Add(route.Id))
            client.Preferences.Favorites.Remove(route.Id);
        RenderPage(false);
        // In preview the change stays in memory and is not saved.
        if (Program.Preview) return;
        await RunAsync(client.SavePreferencesAsync, false);
    }

    private async void TestRoute(RouteInfo route)
    {
        await RunAsync(ct => client.TestRoutesAsync(ct, route.Id), true);
    }

    private Task MeshConnectActionAsync(bool connected, CancellationToken ct) =>
        client.MeshActionAsync(connected ? "disconnect" : "connect", null, ct);

    private async Task SendMeshFileAsync(MeshMember member)
    {
        await ChooseSendAsync(client.FleetFiles, member.Device);
    }

    private async Task RemoveMeshMemberAsync(MeshMember member)
    {
        if (await ConfirmAsync("移除舰队成员", $"确定将“{member.Name}”移出舰队？"))
            await RunAsync(ct => client.MeshActionAsync("remove", new { device = member.Device }, ct), true);
    }

    private static void PlaceOnCanvas(Canvas canvas, Control child, double x, double y)
    {
        Canvas.SetLeft(child, x);
        Canvas.SetTop(child, y);
        canvas.Children.Add(child);
    }

    private async Task HeroConnectAsync()
    {
        await HandleConnectAsync();
    }

    private void LayoutHero(Canvas canvas, Border card, StackPanel header)
    {
        card.Clip = new RectangleGeometry(new Rect(card.Bounds.Size)) { RadiusX = 20, RadiusY = 20 };
        // The layout is designed for a width of 660, and scale never drops below 0.5. For example,
        // a 993-wide card gives (993-3)/660 = 1.5.
        double scale = Math.Max(0.5, (card.Bounds.Width - 3) / 660);
        // Height is in unscaled design units, at least 300. For example, a card 603 high at scale
        // 1.5 gives 400, which is below 570 and therefore compact.
        double height = Math.Max(300, (card.Bounds.Height - 3) / scale);
        canvas.Height = scene.Height = height;
        bool compact = height < 570;
        header.Width = compact ? 300 : 380;
        // Dividing a base size by scale makes it grow as the card narrows, while the minimum
        // applies at larger scales. For example, 12/0.5 gives a status font of 24.
        heroStatus.FontSize = Math.Max(15, 12 / scale);
        heroStatus.LineHeight = heroStatus.FontSize * 1.34;
        heroDot.Width = heroDot.Height = Math.Max(16, 12 / scale);
        heroTitle.FontSize = Math.Max(compact ? 38 : 44, 30 / scale);
        heroTitle.LineHeight = heroTitle.FontSize * 1.32;
        heroTitle.Margin = new Thickness(0, compact ? 16 : 20, 0, 0);
        heroSubtitle.FontSize = Math.Max(compact ? 17 : 19, 13 / scale);
        heroSubtitle.LineHeight = heroSubtitle.FontSize * 1.47;
        heroSubtitle.Margin = new Thickness(0, compact ? 4 : 6, 0, 0);
        heroAction.FontSize = Math.Max(compact ? 20 : 22, 15 / scale);
        heroConnect.Width = compact ? 280 : 580;
        heroConnect.Height = Math.Max(compact ? 60 : 68, 44 / scale);
        // The button is placed 32 units above the canvas bottom, and its top is also stored on
        // scene.
        scene.ActionTop = height - heroConnect.Height - 32;
        Canvas.SetTop(heroConnect, scene.ActionTop);
    }
}
