using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using TorteFen.Licensing;

namespace TorteFen.Shell.ViewModels;

/// <summary>
/// View model for the Activation screen. Thin wrapper around
/// <see cref="ILicenseService"/>: collects the license key, fires activation
/// in a background task, and maps failure modes to user-friendly messages.
/// </summary>
/// <remarks>
/// This view model has no handle on the shell view model or the
/// license manager lifecycle — it exposes an <see cref="ActivationCompleted"/>
/// event after a successful activation, and subscribers respond by
/// refreshing their own state. This keeps the view-model graph
/// shallow and each VM independently testable.
/// </remarks>
public sealed class ActivationViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly ILicenseService _licenseService;
    private readonly Action<string> _openUrl;

    public ActivationViewModel(ILicenseService licenseService)
        : this(licenseService, OpenUrlInBrowser)
    {
    }

    /// <summary>
    /// Internal overload that accepts a custom URL opener.
    /// </summary>
    internal ActivationViewModel(ILicenseService licenseService, Action<string> openUrl)
    {
        // Both dependencies are required; the public constructor supplies the shell-launching
        // opener, while tests can pass a recorder.
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _openUrl = openUrl ?? throw new ArgumentNullException(nameof(openUrl));

        ActivateCommand = new RelayCommand(
            executeAsync: ActivateAsync,
            canExecute: CanActivate);
        OpenTrialSignupCommand = new RelayCommand(() =>
        {
            _openUrl("https://buy.polar.sh/YOUR_CHECKOUT_LINK_ID?discount_code=FREETRIAL");
        });
        OpenSignInCommand = new RelayCommand(() =>
        {
            _openUrl("https://vendor.example/account/sign-in");
        });
        OpenErrorActionCommand = new RelayCommand(
            execute: () =>
            {
                // The URL is checked again at execution because the error may have been cleared
                // since CanExecute last ran.
                if (!string.IsNullOrEmpty(_errorActionUrl)) _openUrl(_errorActionUrl!);
            },
            canExecute: () => !string.IsNullOrEmpty(_errorActionUrl));
    }

    // ---- State ---------------------------------------------------------

    private string _licenseKey = string.Empty;
    private bool _isActivating;
    private string _errorMessage = string.Empty;
    private string? _errorActionUrl;
    private string? _errorActionLabel;

    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            // Null is stored as empty so CanActivate and Trim never see null. Only a real change
            // clears the error and requeries the button.
            if (SetField(ref _licenseKey, value ?? string.Empty))
            {
                // Clear any lingering error as soon as the user edits.
                if (!string.IsNullOrEmpty(_errorMessage)) ClearError();
                RelayCommand.RaiseRequery();
            }
        }
    }

    /// <summary>
    /// True while the activation request is in flight. Used to disable the
    /// Activate button.
    /// </summary>
    public bool IsActivating
    {
        get => _isActivating;
        private set
        {
            // Requery on change so the Activate button disables at once when a request starts and
            // enables again in finally.
            if (SetField(ref _isActivating, value))
                RelayCommand.RaiseRequery();
        }
    }

    /// <summary>
    /// Human-readable error message rendered under the key textbox. Empty
    /// when the last activation succeeded or no attempt has been made.
    /// </summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // HasError is computed from the message, so its change is raised alongside it.
            if (SetField(ref _errorMessage, value ?? string.Empty))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>
    /// URL the error action button navigates to. Populated when the
    /// error has a resolution the user can take (e.g. device limit reached
    /// means they should visit the account page and revoke a device).
    /// </summary>
    public string? ErrorActionUrl
    {
        get => _errorActionUrl;
        private set
        {
            // HasErrorAction and the error-action command's CanExecute both depend on the URL, so
            // both are refreshed when it changes.
            if (SetField(ref _errorActionUrl, value))
            {
                OnPropertyChanged(nameof(HasErrorAction));
                RelayCommand.RaiseRequery();
            }
        }
    }

    /// <summary>Button label paired with <see cref="ErrorActionUrl"/>.</summary>
    public string? ErrorActionLabel
    {
        get => _errorActionLabel;
        private set => SetField(ref _errorActionLabel, value);
    }

    public bool HasErrorAction => !string.IsNullOrEmpty(_errorActionUrl);

    public string AppTagline => "Let AI move fast. Keep your code safe.";

    public string AccountUrl => "https://vendor.example/account";

    // ---- Commands -----------------------------------------------------

    public ICommand ActivateCommand { get; }
    public ICommand OpenTrialSignupCommand { get; }
    public ICommand OpenSignInCommand { get; }
    public ICommand OpenErrorActionCommand { get; }

    /// <summary>
    /// Raised after an activation attempt succeeds, so subscribers can
    /// update without any tighter coupling between VMs.
    /// </summary>
    public event EventHandler? ActivationCompleted;

    // ---- Logic --------------------------------------------------------

    private bool CanActivate()
    {
        // A key of only whitespace cannot be submitted; the key is trimmed again before sending.
        return !IsActivating && !string.IsNullOrWhiteSpace(_licenseKey);
    }

    private async Task ActivateAsync()
    {
        // The previous error and its action button are cleared before the request so a retry never
        // shows an outdated message.
        ClearError();
        IsActivating = true;
        try
        {
            var status = await _licenseService
                .ActivateAsync(_licenseKey.Trim())
                .ConfigureAwait(true); // Stay on UI thread for VM updates

            // Only Active and TrialActive count as success; any other returned status leaves the user
            // on this screen with a message.
            if (status is LicenseStatus.Active or LicenseStatus.TrialActive)
            {
                Debug.WriteLine($"[ActivationViewModel] Activation succeeded — status={status}");
                ActivationCompleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Any other status is unexpected; surface it to the user.
                ErrorMessage = $"Activation returned an unexpected status ({status}). Please try again.";
            }
        }
        catch (LicenseApiException ex)
        {
            Debug.WriteLine($"[ActivationViewModel] API rejected activation: {ex.StatusCode} {ex.ErrorCode}");
            // The mapping sets message, URL and label together, so the action button always
            // matches the current error.
            ApplyApiErrorMapping(ex);
        }
        catch (LicenseNetworkException ex)
        {
            Debug.WriteLine($"[ActivationViewModel] Network failure: {ex.Message}");
            ErrorMessage = "Couldn't reach the activation server. Check your internet connection and try again.";
        }
        catch (ArgumentException ex)
        {
            // Empty key slipped through — shouldn't happen because the button
            // is disabled for empty input, but keeps the VM resilient.
            Debug.WriteLine($"[ActivationViewModel] Argument rejected: {ex.Message}");
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ActivationViewModel] Unexpected error: {ex.GetType().Name}: {ex.Message}");
            // Catch-all so no failure escapes the async command, where it would otherwise end up
            // on the dispatcher unhandled.
            ErrorMessage = "Unexpected error: " + ex.Message;
        }
        finally
        {
            // Runs on every path so the button is re-enabled after success, API errors and crashes
            // alike.
            IsActivating = false;
        }
    }

    /// <summary>
    /// Translate server-side error codes into messages a developer can act on.
    /// Codes come from the license server's error responses.
    /// </summary>
    private void ApplyApiErrorMapping(LicenseApiException ex)
    {
        // Codes are compared exactly and case-sensitively; any code not listed falls to the
        // default, which shows the raw code and clears the action.
        switch (ex.ErrorCode)
        {
            case "license_not_found":
                ErrorMessage = "That license key doesn't match anything on our servers. Check for typos and try again.";
                ErrorActionUrl = null;
                ErrorActionLabel = null;
                break;

            case "license_revoked":
                ErrorMessage = "This license has been revoked. Contact support if you think this is an error.";
                ErrorActionUrl = AccountUrl;
                ErrorActionLabel = "Open account page";
                break;

            case "license_expired":
                ErrorMessage = "This license has expired. Renew or upgrade to keep using TorteFen.";
                ErrorActionUrl = AccountUrl;
                ErrorActionLabel = "Open account page";
                break;

            case "device_limit_reached":
                ErrorMessage = "This license is already active on another device. Revoke that device from your account, then try again.";
                ErrorActionUrl = AccountUrl;
                ErrorActionLabel = "Manage devices";
                break;

            case "activation_rate_exceeded":
            // Both limit codes share one message and have no action, since waiting is the only
            // remedy.
            case "activation_annual_limit":
                ErrorMessage = "You've activated this key several times recently. Wait a few minutes and try again, or contact support if this persists.";
                ErrorActionUrl = null;
                ErrorActionLabel = null;
                break;

            case "validation_error":
                ErrorMessage = "Key format looks wrong. TorteFen keys look like AGNHB-xxxx-xxxx-xxxx-xxxx.";
                ErrorActionUrl = null;
                ErrorActionLabel = null;
                break;

            case "rate_limited":
                ErrorMessage = "Too many requests from this network. Please wait a moment and try again.";
                ErrorActionUrl = null;
                ErrorActionLabel = null;
                break;

            case "invalid_hwid":
                ErrorMessage = "Hardware fingerprint check failed. Please contact support.";
                ErrorActionUrl = AccountUrl;
                ErrorActionLabel = "Contact support";
                break;

            case "trial_already_used":
                ErrorMessage = "This device has already used its free trial. Please upgrade to a paid plan or sign in to your existing account.";
                ErrorActionUrl = AccountUrl;
                ErrorActionLabel = "Upgrade or sign in";
                break;

            case "trial_requires_full_hwid":
                ErrorMessage = "Free trial requires a physical Windows machine with accessible hardware identifiers. Virtual machines and restricted environments are not eligible. Purchase a paid plan to use TorteFen on this device.";
                ErrorActionUrl = "https://vendor.example";
                ErrorActionLabel = "View plans";
                break;

            default:
                ErrorMessage = $"Activation failed ({ex.ErrorCode}). Please try again or contact support if this continues.";
                ErrorActionUrl = null;
                ErrorActionLabel = null;
                break;
        }
    }

    private void ClearError()
    {
        ErrorMessage = string.Empty;
        ErrorActionUrl = null;
        ErrorActionLabel = null;
    }

    // ---- INotifyPropertyChanged boilerplate ---------------------------

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equals handles nulls and value types, so setting the same value raises no notification
        // and returns false, which callers use to skip side effects.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    // ---- External URLs ------------------------------------------------

    private static void OpenUrlInBrowser(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the default browser; failures are only logged so a
            // missing handler cannot crash the view model.
            System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ActivationViewModel] Could not open URL '{url}': {ex.Message}");
        }
    }
}
