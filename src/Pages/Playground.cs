/*
 * Builds a three-step test page by hand in BuildRenderTree. Each button runs an async handler that
 * updates private fields, and the next render reads those fields to decide which results to show
 * and which buttons to enable. The Disabled flags set the order: the round-trip button waits until
 * a bootstrap sets _seedLen above zero, and the compute button waits until _edPub holds a key.
 * Every handler follows one pattern: it clears _error, sets _busy, runs its work in try/catch,
 * copies any exception message into _error for the alert, and clears _busy in finally.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;

namespace SelviVia.Client.Pages;

/*
   End-to-end smoke test for the WASM IndexedDB layer + the
   SelviVia.Crypto primitives. Three buttons:

     1. Bootstrap master seed — loads (or generates + persists) the 32-byte
        master seed that gates StoredFieldCipher.
     2. Generate & round-trip — generates an Ed25519 + X25519 keypair, encrypts
        the Ed25519 private bytes via StoredFieldCipher (master-seed keyed),
        persists, reads back, decrypts, and compares.
     3. Compute safety number — runs SafetyNumber.Compute on the persisted
        Ed25519 pubkey paired with itself to confirm self-consistency.

   No SilverDESK.API / SilverVPN.Api round-trip; this page is purely about
   proving the storage + crypto plumbing works in the current platform.
*/
[Route("/chat/playground")]
public class Playground : ComponentBase
{
    /// <summary>
    /// These are the only store keys this page reads or writes. Renaming the public-key or
    /// ciphertext key hides the existing values, so the next round-trip generates and stores a new
    /// identity; renaming the X25519 key only leaves that line blank.
    /// </summary>
    private const string EdPubKey = "playground.ed25519.pub";
    private const string XPubKey = "playground.x25519.pub";
    private const string EdPrivCiphertextKey = "playground.ed25519.privCt";

    /// <summary>
    /// Blazor re-renders when a handler first yields, so while a handler awaits, all three buttons
    /// render disabled from this flag.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Zero means no successful bootstrap yet. It gates both the round-trip button and the
    /// seed-length caption.
    /// </summary>
    private int _seedLen;
    private string? _edPub;
    private string? _xPub;
    /// <summary>
    /// Reset to false at the start of each round-trip. It stays false if any step throws, so a
    /// partial run reads as a mismatch.
    /// </summary>
    private bool _roundtripOk;
    private string? _safetyNumber;
    private string? _error;

    [Inject] private ILogger<Playground> Logger { get; set; } = default!;
    [Inject] private SelviVia.Client.Services.WasmSecretKeyProvider Secret { get; set; } = default!;
    [Inject] private SelviVia.Client.Services.ChatStore Store { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are hard-coded and increase in source order, and the conditional blocks
    /// keep their numbers whether they render or not. Blazor's diffing relies on these numbers
    /// being stable, so new elements should get new literals rather than numbers computed at
    /// runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Chat Crypto Playground")));
        builder.CloseComponent();

        builder.OpenComponent<RadzenStack>(3);
        builder.AddAttribute(4, "Gap", "1rem");
        builder.AddAttribute(5, "class", "rz-p-4");
        builder.AddAttribute(6, "Style", "max-width: 880px;");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<RadzenText>(8);
            page.AddAttribute(9, "TextStyle", TextStyle.H5);
            page.AddAttribute(10, "ChildContent", (RenderFragment)(t => t.AddContent(11, "Chat Crypto Playground")));
            page.CloseComponent();

            page.OpenComponent<RadzenText>(12);
            page.AddAttribute(13, "TextStyle", TextStyle.Body2);
            page.AddAttribute(14, "class", "rz-color-secondary");
            // AddMarkupContent inserts its string as raw HTML, which is why the Step 2 heading
            // spells an ampersand as an HTML entity. Only constant text should go through it.
            page.AddAttribute(15, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(16,
                "End-to-end proof that the WASM IndexedDB layer + SelviVia.Crypto primitives work together in the browser. " +
                "No SilverDESK.API or SilverVPN.Api traffic — everything happens client-side.")));
            page.CloseComponent();

            page.OpenComponent<RadzenCard>(17);
            page.AddAttribute(18, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<RadzenStack>(19);
                card.AddAttribute(20, "Gap", "0.75rem");
                card.AddAttribute(21, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<RadzenText>(22);
                    stack.AddAttribute(23, "TextStyle", TextStyle.Subtitle1);
                    stack.AddAttribute(24, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(25, "Step 1 — Bootstrap master seed")));
                    stack.CloseComponent();

                    stack.OpenComponent<RadzenText>(26);
                    stack.AddAttribute(27, "TextStyle", TextStyle.Body2);
                    stack.AddAttribute(28, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(29,
                        "On first run the master seed is generated and stored in IndexedDB. " +
                        "On subsequent runs the same seed is loaded back.")));
                    stack.CloseComponent();

                    stack.OpenComponent<RadzenButton>(30);
                    stack.AddAttribute(31, "Text", "Bootstrap");
                    stack.AddAttribute(32, "Icon", "lock");
                    // Passing this as the receiver ties the callback to the component, so Blazor
                    // re-renders the page when the handler's task finishes.
                    stack.AddAttribute(33, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, BootstrapAsync));
                    stack.AddAttribute(34, "Disabled", _busy);
                    stack.CloseComponent();

                    if (_seedLen > 0)
                    {
                        stack.OpenComponent<RadzenText>(35);
                        stack.AddAttribute(36, "TextStyle", TextStyle.Caption);
                        stack.AddAttribute(37, "ChildContent", (RenderFragment)(t =>
                        {
                            t.AddContent(38, "Master seed length: ");
                            t.AddContent(39, _seedLen);
                            t.AddContent(40, " bytes (cached in memory)");
                        }));
                        stack.CloseComponent();
                    }
                }));
                card.CloseComponent();
            }));
            page.CloseComponent();

            page.OpenComponent<RadzenCard>(41);
            page.AddAttribute(42, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<RadzenStack>(43);
                card.AddAttribute(44, "Gap", "0.75rem");
                card.AddAttribute(45, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<RadzenText>(46);
                    stack.AddAttribute(47, "TextStyle", TextStyle.Subtitle1);
                    stack.AddAttribute(48, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(49, "Step 2 — Generate &amp; persist a key blob")));
                    stack.CloseComponent();

                    stack.OpenComponent<RadzenText>(50);
                    stack.AddAttribute(51, "TextStyle", TextStyle.Body2);
                    stack.AddAttribute(52, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(53,
                        "Generates an Ed25519 + X25519 identity, encrypts the private bytes via " +
                        "<code>StoredFieldCipher</code> (master-seed-keyed AES-GCM), persists in " +
                        "IndexedDB, then reads back and decrypts to confirm a clean round-trip.")));
                    stack.CloseComponent();

                    stack.OpenComponent<RadzenButton>(54);
                    // Unlike the markup headings, a button's Text is escaped, so a plain ampersand
                    // is correct here.
                    stack.AddAttribute(55, "Text", "Generate & round-trip");
                    stack.AddAttribute(56, "Icon", "vpn_key");
                    stack.AddAttribute(57, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAndRoundtripAsync));
                    // Step 2 needs the master key loaded first, which _seedLen above zero
                    // indicates.
                    stack.AddAttribute(58, "Disabled", _busy || _seedLen == 0);
                    stack.CloseComponent();

                    // _edPub is assigned partway through the round-trip. If a later step throws,
                    // this block still appears, showing MISMATCH beside the error alert.
                    if (!string.IsNullOrEmpty(_edPub))
                    {
                        stack.OpenComponent<RadzenText>(59);
                        stack.AddAttribute(60, "TextStyle", TextStyle.Caption);
                        stack.AddAttribute(61, "ChildContent", (RenderFragment)(t =>
                        {
                            t.AddMarkupContent(62, "Ed25519 pub: ");
                            t.OpenElement(63, "code");
                            t.AddContent(64, Truncate(_edPub));
                            t.CloseElement();
                            t.AddMarkupContent(65, "<br>X25519 pub: ");
                            t.OpenElement(66, "code");
                            t.AddContent(67, Truncate(_xPub));
                            t.CloseElement();
                            t.AddMarkupContent(68, "<br>Round-trip status: ");
                            t.OpenElement(69, "span");
                            // Each theme variable carries a hard-coded fallback colour for when
                            // the variable is undefined.
                            t.AddAttribute(70, "style", "color: " + (_roundtripOk ? "var(--ss-success, #4caf50)" : "var(--ss-error, #f44336)"));
                            t.AddContent(71, _roundtripOk ? "OK — decrypted bytes match generated private bytes" : "MISMATCH");
                            t.CloseElement();
                        }));
                        stack.CloseComponent();
                    }
                }));
                card.CloseComponent();
            }));
            page.CloseComponent();

            page.OpenComponent<RadzenCard>(72);
            page.AddAttribute(73, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<RadzenStack>(74);
                card.AddAttribute(75, "Gap", "0.75rem");
                card.AddAttribute(76, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<RadzenText>(77);
                    stack.AddAttribute(78, "TextStyle", TextStyle.Subtitle1);
                    stack.AddAttribute(79, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(80, "Step 3 — Compute a safety number")));
                    stack.CloseComponent();

                    stack.OpenComponent<RadzenText>(81);
                    stack.AddAttribute(82, "TextStyle", TextStyle.Body2);
                    stack.AddAttribute(83, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(84,
                        "Demonstrates that <code>SafetyNumber.Compute</code> produces stable " +
                        "fingerprints across reloads — the same persisted Ed25519 public key " +
                        "always yields the same value when paired with itself.")));
                    stack.CloseComponent();

                    stack.OpenComponent<RadzenButton>(85);
                    stack.AddAttribute(86, "Text", "Compute");
                    stack.AddAttribute(87, "Icon", "qr_code");
                    stack.AddAttribute(88, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ComputeSafetyAsync));
                    // _edPub is set only by step 2. An empty string counts as absent, the same as
                    // in the null check inside ComputeSafetyAsync.
                    stack.AddAttribute(89, "Disabled", _busy || string.IsNullOrEmpty(_edPub));
                    stack.CloseComponent();

                    if (!string.IsNullOrEmpty(_safetyNumber))
                    {
                        stack.OpenComponent<RadzenText>(90);
                        stack.AddAttribute(91, "TextStyle", TextStyle.Caption);
                        stack.AddAttribute(92, "ChildContent", (RenderFragment)(t =>
                        {
                            t.AddMarkupContent(93, "Safety number (self-paired): ");
                            t.OpenElement(94, "code");
                            t.AddContent(95, _safetyNumber);
                            t.CloseElement();
                        }));
                        stack.CloseComponent();
                    }
                }));
                card.CloseComponent();
            }));
            page.CloseComponent();

            // The alert shows only the most recent handler's failure, because each handler clears
            // _error before it starts.
            if (!string.IsNullOrEmpty(_error))
            {
                page.OpenComponent<RadzenAlert>(96);
                page.AddAttribute(97, "AlertStyle", AlertStyle.Danger);
                page.AddAttribute(98, "Variant", Variant.Flat);
                // AddContent escapes the text, so exception messages with angle brackets display
                // literally.
                page.AddAttribute(99, "ChildContent", (RenderFragment)(t => t.AddContent(100, _error)));
                page.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns an empty string for null or empty input, and keeps strings of up to 24 characters
    /// unchanged. A 44-character string becomes its first 16 characters, an ellipsis, and its last
    /// 4, which is 21 characters in all.
    /// </summary>
    private static string Truncate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= 24 ? s : s[..16] + "…" + s[^4..];
    }

    private async Task BootstrapAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            // GetMasterKey is only called after this await completes. Only the key's length is
            // kept on the page, never the key bytes themselves.
            await Secret.EnsureLoadedAsync();
            _seedLen = Secret.GetMasterKey().Length;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Bootstrap failed");
            // On failure _seedLen keeps its previous value, so a seed loaded by an earlier click
            // still enables step 2.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// If the store already has a persisted identity (Ed25519 pub + Ed25519 priv
    /// ciphertext), the round-trip is performed against those persisted values.
    /// Otherwise we generate a fresh identity, persist it, and round-trip.
    /// This way the playground is repeatable across reloads — the second visit just
    /// re-performs the round-trip instead of overwriting the keypair.
    /// </summary>
    private async Task GenerateAndRoundtripAsync()
    {
        _error = null;
        _busy = true;
        _roundtripOk = false;
        try
        {
            // The cipher is built over the same provider that Bootstrap loaded. The page only
            // enables this handler once _seedLen shows a loaded key.
            var cipher = new SelviVia.Crypto.StoredFieldCipher(Secret);

            // The X25519 key is read but is not needed to choose the reuse branch. If it is
            // missing, _xPub becomes null and renders as an empty code element.
            var storedPub = await Store.GetStringAsync(EdPubKey);
            var storedXPub = await Store.GetStringAsync(XPubKey);
            var storedCt = await Store.GetStringAsync(EdPrivCiphertextKey);

            byte[] expectedEdPriv;

            // In this branch the expected bytes come from decrypting the stored ciphertext, so the
            // later comparison decrypts the same ciphertext twice. It checks that decryption is
            // repeatable, not that the bytes match a freshly generated key.
            if (storedPub is not null && storedCt is not null)
            {
                _edPub = storedPub;
                _xPub = storedXPub;
                expectedEdPriv = cipher.DecryptBytes(storedCt);
            }
            else
            {
                // Both keys are disposed when the else block ends. Everything needed afterwards
                // has already been exported into local byte arrays and strings.
                using var ed = SelviVia.Crypto.CryptoKey.CreateEd25519();
                using var x = SelviVia.Crypto.CryptoKey.CreateX25519();

                expectedEdPriv = ed.ExportPrivate();
                _edPub = Convert.ToBase64String(ed.ExportPublic());
                _xPub = Convert.ToBase64String(x.ExportPublic());

                // Encryption runs before any write, so a failure here stores nothing. The three
                // puts are separate awaits: if one fails after the public key is stored but before
                // the ciphertext is, the next run finds no ciphertext and generates and overwrites
                // again.
                var ct = cipher.EncryptBytes(expectedEdPriv);
                await Store.PutStringAsync(EdPubKey, _edPub);
                await Store.PutStringAsync(XPubKey, _xPub);
                await Store.PutStringAsync(EdPrivCiphertextKey, ct);
            }

            // The ciphertext is read back from the store rather than reusing ct in memory, so the
            // check covers the persistence path as well as the cipher.
            var loaded = await Store.GetStringAsync(EdPrivCiphertextKey);
            var decrypted = loaded is null ? null : cipher.DecryptBytes(loaded);

            // A missing stored value yields null and therefore false. Otherwise the length must
            // match and every byte must compare equal.
            _roundtripOk = decrypted is not null
                && decrypted.Length == expectedEdPriv.Length
                && decrypted.AsSpan().SequenceEqual(expectedEdPriv);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Round-trip failed");
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Demonstrates safety-number stability — same inputs always produce the same output.
    /// We pair the persisted local Ed25519 pub against itself; the number isn't
    /// semantically meaningful as a "safety" value, but it's a deterministic
    /// fingerprint that confirms the SafetyNumber pipeline works end-to-end
    /// against a real key.
    /// </summary>
    private async Task ComputeSafetyAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            // Returning inside try still runs finally, so _busy is cleared. The button is already
            // disabled while _edPub is empty, so this guard only matters for calls made outside
            // the UI.
            if (_edPub is null) return;
            // Compute runs synchronously. Yielding first makes the handler's task incomplete, so
            // Blazor renders the busy state before the computation starts.
            await Task.Yield();
            // Both arguments are the same Base64 public-key string, so the result depends only on
            // that one stored key.
            _safetyNumber = SelviVia.Crypto.SafetyNumber.Compute(_edPub, _edPub);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Safety number compute failed");
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
