using System.IO;
using System.Text.Json;
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

/// <summary>The guest's choices of a native session: print product, layout, filter, consent and the questions beforehand.</summary>
public partial class BoothWindow
{
    /// <summary>
    /// Asks the guest's choices before admission and keeps each one in the scope's draft plan, which
    /// admission then prices and binds. Nothing is asked while a session or checkout exists, without
    /// native choices, or when the catalog leaves nothing to choose (admission's walk-up plan). A
    /// cancelled question cancels the start; its draft stays for CancelActiveFlow to discard.
    /// </summary>
    private async Task ChooseNativeGuestPlanAsync(LocalDeviceConfig config)
    {
        if (_nativeSession is not null || _nativeQrIntent is not null
            || NativeGuestCatalog.Parse(config.GuestJson) is not { } catalog || catalog.AllowsWalkUpQr) return;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_remoteCommandLifetime.Token);
        _guestChoiceCancellation = cancel;
        try
        {
            var ct = cancel.Token;
            var scope = await NativePaymentScopeAsync(config, ct) ?? throw new InvalidOperationException("booth_not_enrolled");
            var stored = await NativeSessions.GuestPlanAsync(scope, ct);
            // A priced plan is an open checkout and a Cash2 offer is confirmed as it stands; neither
            // is changed here.
            if (stored is { ServerHash: not null } or { OfferHash: not null }) return;
            _guestPlanScope = scope;
            var editor = new NativeGuestPlanEditor(this, config, scope, _guestPlanGeneration, EnrollmentStateStore.CurrentUnpairEpoch, cancel, ct,
                stored ?? new NativeGuestPlan(
                    Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString(),
                    scope.TenantId, scope.DeviceId, scope.EnrollmentId, scope.ConfigVersion, scope.ConfigHash,
                    config.GuestSha256 ?? "", _activeMode,
                    new NativeGuestSelection("", null!, "", "", null, null, new Dictionary<string, JsonElement>()),
                    catalog.Templates[0], catalog, 0, DateTimeOffset.UtcNow.ToString("O")));

            // Product: the guest picks when the catalog lets them; otherwise the draft's product (or the first) stays.
            var productId = catalog.ProductMode == "guest_choice" && catalog.Products.Length > 1
                ? await PickGuestAsync("Kies je print", [.. catalog.Products.Select(p => (p.Id, p.Label, (string?)null))], ct)
                : (catalog.Products.FirstOrDefault(editor.IsSelectedProduct) ?? catalog.Products[0]).Id;
            var product = catalog.Products.Single(p => p.Id == productId);
            editor.Plan = editor.Plan with { CaptureMode = _activeMode, Selection = editor.Plan.Selection with { ProductId = product.Id } };
            await editor.SaveAsync();

            // Layout: the guest picks among the product's layouts in "guest" mode, else the store picks;
            // either way the store freezes the layout and its photo count in the draft.
            var templates = catalog.TemplatesFor(product);
            var eligible = templates.Select(NativeGuestCatalog.Id).ToArray();
            if (catalog.TemplateMode == "guest" && templates.Length > 1)
            {
                var options = new List<(string, string, string?)>();
                foreach (var template in templates)
                    options.Add((NativeGuestCatalog.Id(template), template.TryGetProperty("name", out var name) && name.GetString() is { Length: > 0 } label
                        ? label : NativeGuestCatalog.Id(template), await TemplatePreviewAsync(template, ct)));
                eligible = [(await PickGuestAsync("Kies je fotostrip", [.. options], ct))!];
            }
            editor.Plan = await NativeSessions.SelectAutomaticTemplateAsync(scope, editor.Plan, eligible, ct);
            await editor.SaveAsync();

            // Filter: picked live when the guest may choose among several in photo mode; else the one
            // offered or the fixed filter.
            var filter = catalog.FilterMode != "gast" ? catalog.FixedFilter ?? "none"
                : catalog.Filters.Length > 1 && _activeMode == "photo"
                    ? await PickGuestAsync("Kies je filter", [.. catalog.Filters.Select(f => (f.Id, f.Label, (string?)null))], ct, filterChoices: true)
                    : catalog.Filters.FirstOrDefault()?.Id ?? "none";
            bool? necessary = null, social = null;
            if (catalog.Consent is { } consent && (consent.Required || !string.IsNullOrWhiteSpace(consent.Text)))
                necessary = await PickGuestAsync("Toestemming", [("yes", "Akkoord", null)], ct, consent.Text) == "yes";
            if (catalog.Consent is { Social: not (null or "off") } sharing)
                social = await PickGuestAsync("Mag je foto gedeeld worden?", [("yes", "Ja", null), ("no", "Nee", null)], ct, sharing.SubText) == "yes";
            editor.Plan = editor.Plan with { Selection = editor.Plan.Selection with { Filter = filter!, NecessaryConsent = necessary, SocialConsent = social } };
            await editor.SaveAsync();

            // The questions beforehand: every answered page is saved into the draft at once.
            if (catalog.Pre is { Fields.Length: > 0 } pre)
                await SubmitGuestSurveyAsync(pre, editor.Plan.Selection.PreAnswers, false, editor.SavePreAnswersAsync, ct);
        }
        finally
        {
            if (ReferenceEquals(_guestChoiceCancellation, cancel)) _guestChoiceCancellation = null;
        }
    }

    /// <summary>The key of a layout's preview in _guestTemplatePreviews: rendered once per design with the placeholder photo in every slot.</summary>
    private async Task<string> TemplatePreviewAsync(JsonElement template, CancellationToken ct)
    {
        var key = "template:" + NativeGuestValidation.Hash(template);
        if (!_guestTemplatePreviews.TryGetValue(key, out var path) || !File.Exists(path))
            _guestTemplatePreviews[key] = await NativeStripRenderer.RenderAsync(
                template.Deserialize<DeviceExperienceTemplate>(NativeGuestCatalog.Json)!,
                Enumerable.Repeat(NativeTemplatePreviewPhoto(), 10).ToArray(), 0.8, ct, ResolvePreparedDesignAssetAsync,
                workDir: Path.Combine(AppPaths.DataDirectory, "template-previews"));
        return key;
    }
}
