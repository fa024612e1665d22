using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using ReactiveUI;
using MelroFen.Data;

namespace MelroFen.ViewModels.Windows;

/// <summary>
/// Sends the licence key to the licence server (Settings.LicenseServerUrl) and shows its answer.
/// Nothing is stored: the server alone decides.
/// </summary>
public class ActivateWindowViewModel : ViewModelBase
{
    private string _licenseKey = "";
    private string _message = "";

    public string LicenseKey
    {
        get => _licenseKey;
        set => this.RaiseAndSetIfChanged(ref _licenseKey, value);
    }

    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }

    public async Task ActivateAsync(Window window)
    {
        Message = "Activating...";
        try
        {
            using var client = new HttpClient();
            // "activate" is resolved against the base by URI rules. A base ending in "/api/" gives
            // "/api/activate"; one ending in "/api" gives "/activate".
            using var response = await client.PostAsJsonAsync(new Uri(new Uri(Global.Options.LicenseServerUrl), "activate"), new { key = LicenseKey.Trim() });
            // The body is read as JSON whatever the status. A body that is not JSON ends in the
            // catch below.
            var answer = await response.Content.ReadFromJsonAsync<ServerAnswer>();
            // A success status alone is not enough: the answer must also say Valid.
            if (response.IsSuccessStatusCode && answer?.Valid == true)
            {
                Message = "MelroFen Pro IDE activated";
                Close(window);
                return;
            }

            // Falls back to the HTTP reason phrase when the server sends no message.
            Message = "Activation refused: " + (answer?.Message ?? response.ReasonPhrase);
        }
        catch (Exception e)
        {
            Message = "Activation failed: " + e.Message;
        }
    }

    private record ServerAnswer(bool Valid, string? Message);
}
