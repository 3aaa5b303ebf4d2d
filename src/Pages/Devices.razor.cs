/*
 * Renders the signed-in user's chat devices page with hand-written render-tree code, showing this
 * browser's chat identity state from the injected provisioning service. On first load,
 * OnInitializedAsync awaits EnsureDeviceAsync, computes a self-paired safety number and clears the
 * initializing flag, so the page changes from a spinner to a status alert and a device details
 * card. The register button calls ReregisterAsync through OnReregisterAsync, and a busy flag
 * relabels and disables the button while that call runs. Both paths log any exception and store
 * its message in a field that renders as a danger alert. Small static helpers emit Radzen text,
 * labels, code elements and alerts at sequence numbers the caller chooses.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;
using SelviVia.Client.Services;

namespace SelviVia.Client.Pages;

[Authorize]
[Route("/chat/devices")]
public class Devices : ComponentBase
{
    [Inject] private ILogger<Devices> Logger { get; set; } = null!;
    [Inject] private DeviceProvisioningService Provisioning { get; set; } = null!;

    /// <summary>
    /// Starts true, so a render that happens while OnInitializedAsync is still awaiting shows the
    /// loading card; only the finally block clears it, so the flag also drops when initialization
    /// throws.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// True only while OnReregisterAsync runs; it drives the button label and Disabled, so the
    /// button cannot be clicked again until the call finishes.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Holds the message of the last caught exception; null or empty hides the danger alert, and
    /// each re-register attempt clears it first.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Stays null until ComputeSafetyNumber finds an Ed25519 public key, and the details card
    /// leaves out the safety number row while it is null or empty.
    /// </summary>
    private string? _safetyNumber;

    /// <summary>
    /// Each call site uses fixed literal sequence numbers, as Blazor's diffing expects; the body is
    /// passed as a method-group fragment, so its sequence numbers start again at zero inside the
    /// stack's child content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Chat Devices")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<RadzenStack>(4);
        builder.AddComponentParameter(5, "Gap", "1rem");
        builder.AddComponentParameter(6, "class", "rz-p-4");
        builder.AddComponentParameter(7, "Style", "max-width: 880px;");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildPageBody);
        builder.CloseComponent();
    }

    private void BuildPageBody(RenderTreeBuilder builder)
    {
        // A call to AddText at 0 can use slots 0 through 3, so the next content starts at 5.
        AddText(builder, 0, TextStyle.H5, null, b => b.AddContent(0, "Chat Devices"));
        builder.AddMarkupContent(5, "\n    ");
        AddText(builder, 6, TextStyle.Body2, "rz-color-secondary", b => b.AddMarkupContent(0,
            "\n        Manage the chat identity for this browser. Identity keys are generated locally\n        and persisted in IndexedDB — they never leave the device. Only the public halves\n        are uploaded to SilverVPN.Api so other devices can establish encrypted sessions\n        with you. Clearing site data wipes this device's keys.\n    "));

        // While initializing, only the heading, the description and the spinner card render; the
        // early return skips the status, the details and the button, which read service properties
        // that EnsureDeviceAsync has not yet filled in.
        if (_initializing)
        {
            builder.OpenComponent<RadzenCard>(10);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)BuildLoadingIndicator);
            builder.CloseComponent();
            return;
        }

        // Exactly one status alert is chosen: an unconfigured backend takes precedence over
        // Registered, and the info alert covers a configured backend that is not yet registered.
        if (!Provisioning.BackendConfigured)
        {
            AddAlert(builder, 20, AlertStyle.Warning, "cloud_off", b =>
            {
                b.AddMarkupContent(0, "\n                Chat backend not configured for this deployment. Identity keys are generated\n                and stored locally, but no registration with SilverVPN.Api is possible until\n                ");
                b.AddMarkupContent(1, "<code>Chat:ApiBaseUrl</code> is set and ");
                b.AddMarkupContent(2, "<code>Chat:Enabled</code> is true.\n            ");
            });
        }
        else if (Provisioning.Registered)
        {
            AddAlert(builder, 30, AlertStyle.Success, "check_circle", b =>
            {
                b.AddMarkupContent(0, "\n                Device registered with chat backend.\n");
                // The timestamp sentence appears only when LastRegisteredUtc has a value; it is
                // formatted as stored, with no time zone conversion, and a literal UTC suffix.
                if (Provisioning.LastRegisteredUtc is DateTime lastRegistered)
                {
                    b.AddContent(1, "Last registered ");
                    b.AddContent(2, lastRegistered.ToString("yyyy-MM-dd HH:mm 'UTC'"));
                    b.AddContent(3, ".");
                }
            });
        }
        else
        {
            AddAlert(builder, 40, AlertStyle.Info, "info", b => b.AddMarkupContent(0,
                "\n                Device hydrated locally; not yet registered with the chat backend.\n            "));
        }

        builder.OpenComponent<RadzenCard>(50);
        builder.AddAttribute(51, "ChildContent", (RenderFragment)BuildDeviceDetails);
        builder.CloseComponent();

        // The button appears only when a backend is configured; its label shows the busy state
        // first, then chooses between re-register and register based on Registered.
        if (Provisioning.BackendConfigured)
        {
            builder.OpenComponent<RadzenButton>(60);
            builder.AddComponentParameter(61, "Icon", "autorenew");
            builder.AddComponentParameter(62, "Text",
                _busy ? "Working…" : Provisioning.Registered ? "Re-register this device" : "Register this device");
            builder.AddComponentParameter(63, "Disabled", _busy);
            // Creating the callback with this as the receiver makes Blazor re-render the component
            // after the handler's task completes, which is how the cleared busy flag and any error
            // become visible.
            builder.AddComponentParameter(64, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnReregisterAsync));
            builder.CloseComponent();
        }

        if (!string.IsNullOrEmpty(_error))
        {
            // With a null icon, AddAlert sets neither ShowIcon nor Icon, so the error alert is
            // shown plain.
            AddAlert(builder, 70, AlertStyle.Danger, null, b => b.AddContent(0, _error));
        }
    }

    /// <summary>
    /// Static because it reads no instance state and only builds a spinner next to a text line.
    /// </summary>
    private static void BuildLoadingIndicator(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", "0.75rem");
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<RadzenProgressBarCircular>(0);
            b.AddComponentParameter(1, "ShowValue", false);
            b.AddComponentParameter(2, "Mode", ProgressBarMode.Indeterminate);
            b.AddComponentParameter(3, "Size", ProgressBarCircularSize.Small);
            b.CloseComponent();
            b.AddMarkupContent(4, "\n                ");
            AddText(b, 5, TextStyle.Body2, null, t => t.AddMarkupContent(0, "Hydrating chat keys from this browser…"));
        }));
        builder.CloseComponent();
    }

    private void BuildDeviceDetails(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "0.5rem");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
        {
            AddText(b, 0, TextStyle.Subtitle2, null, t => t.AddContent(0, "Device identifier"));
            b.AddMarkupContent(5, "\n                ");
            AddCode(b, 6, null, "word-break: break-all;", Provisioning.DeviceId);
            b.AddMarkupContent(10, "\n\n                ");

            AddLabel(b, 11, t => t.AddContent(0, "Registration ID"));
            b.AddMarkupContent(15, "\n                ");
            AddCode(b, 16, null, null, Provisioning.RegistrationId);
            b.AddMarkupContent(20, "\n\n                ");

            AddLabel(b, 21, t => t.AddMarkupContent(0, "Identity (Ed25519 — signing)"));
            b.AddMarkupContent(25, "\n                ");
            // The public keys go through Truncate for display, while the device identifier, the
            // registration ID and the safety number are shown in full.
            AddCode(b, 26, "rz-color-secondary", "word-break: break-all;", Truncate(Provisioning.IdentityEd25519PublicBase64));
            b.AddMarkupContent(30, "\n\n                ");

            AddLabel(b, 31, t => t.AddMarkupContent(0, "Identity (X25519 — X3DH)"));
            b.AddMarkupContent(35, "\n                ");
            AddCode(b, 36, "rz-color-secondary", "word-break: break-all;", Truncate(Provisioning.IdentityX25519PublicBase64));

            if (!string.IsNullOrEmpty(_safetyNumber))
            {
                AddLabel(b, 40, t => t.AddMarkupContent(0, "\n                        Safety number (self-paired fingerprint)\n                    "));
                b.AddMarkupContent(44, "\n                    ");
                // pre-wrap keeps any line breaks inside the safety number string and still lets
                // long lines wrap.
                AddCode(b, 45, null, "white-space: pre-wrap;", _safetyNumber);
            }

            AddLabel(b, 50, t => t.AddMarkupContent(0, "\n                    One-time prekeys remaining\n                "));
            b.AddMarkupContent(54, "\n                ");
            AddText(b, 55, TextStyle.Body2, null, t => t.AddContent(0, Provisioning.PrekeyCount));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses the slots sequence through sequence+3, so callers space later calls at least four
    /// apart; skipping the class parameter when cssClass is null leaves a gap, which is allowed
    /// because sequence numbers only need to increase.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, TextStyle style, string? cssClass, RenderFragment content)
    {
        builder.OpenComponent<RadzenText>(sequence);
        builder.AddComponentParameter(sequence + 1, "TextStyle", style);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(sequence + 2, "class", cssClass);
        }
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// A label is Subtitle2 text with a top-margin class, so each field heading sits apart from the
    /// value above it.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, RenderFragment content)
        => AddText(builder, sequence, TextStyle.Subtitle2, "rz-mt-3", content);

    /// <summary>
    /// Emits a plain HTML code element rather than a component, so class and style are added as
    /// attributes, with the same four-slot layout and each attribute skipped when null.
    /// </summary>
    private static void AddCode(RenderTreeBuilder builder, int sequence, string? cssClass, string? style, object? content)
    {
        builder.OpenElement(sequence, "code");
        if (cssClass is not null)
        {
            builder.AddAttribute(sequence + 1, "class", cssClass);
        }
        if (style is not null)
        {
            builder.AddAttribute(sequence + 2, "style", style);
        }
        builder.AddContent(sequence + 3, content);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses six slots, sequence through sequence+5, which is why the callers place alerts at 20,
    /// 30, 40 and 70; the Flat variant is always set, and the icon parameters are added only when
    /// an icon is given.
    /// </summary>
    private static void AddAlert(RenderTreeBuilder builder, int sequence, AlertStyle style, string? icon, RenderFragment content)
    {
        builder.OpenComponent<RadzenAlert>(sequence);
        builder.AddComponentParameter(sequence + 1, "AlertStyle", style);
        builder.AddComponentParameter(sequence + 2, "Variant", Variant.Flat);
        if (icon is not null)
        {
            builder.AddComponentParameter(sequence + 3, "ShowIcon", true);
            builder.AddComponentParameter(sequence + 4, "Icon", icon);
        }
        builder.AddAttribute(sequence + 5, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Any exception from provisioning or fingerprinting is logged and shown rather than rethrown,
    /// so the page still renders its status and details after a failure.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            await Provisioning.EnsureDeviceAsync();
            ComputeSafetyNumber();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Chat device hydration failed");
            _error = ex.Message;
        }
        finally
        {
            _initializing = false;
        }
    }

    /// <summary>
    /// Passes the same key as both arguments, so the result pairs this device with itself; when
    /// there is no key it returns early and keeps any earlier value.
    /// </summary>
    private void ComputeSafetyNumber()
    {
        if (Provisioning.IdentityEd25519PublicBase64 is null) { return; }
        // Self-pair fingerprint of this device's own identity key.
        _safetyNumber = Crypto.SafetyNumber.Compute(
            Provisioning.IdentityEd25519PublicBase64,
            Provisioning.IdentityEd25519PublicBase64);
    }

    /// <summary>
    /// Recomputes the safety number after a successful call, because re-registering may change the
    /// identity key that the fingerprint is built from.
    /// </summary>
    private async Task OnReregisterAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            await Provisioning.ReregisterAsync();
            ComputeSafetyNumber();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Chat device re-register failed");
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Null or empty input returns an empty string, and input of 32 characters or fewer is returned
    /// unchanged; a 44-character string becomes its first 24 characters, an ellipsis and its last
    /// 6, which is 31 characters in all.
    /// </summary>
    private static string Truncate(string? s)
    {
        if (string.IsNullOrEmpty(s)) { return ""; }
        return s.Length > 32
            ? s[..24] + "…" + s[^6..]
            : s;
    }
}
