using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using ReactiveUI;
using MelroFen.Data;

namespace MelroFen.ViewModels.Windows;

/// <summary>
/// Signs in to the developer account at Settings.AccountServerUrl.
/// </summary>
public class LoginWindowViewModel : ViewModelBase
{
    private string _email = "";
    private string _password = "";
    private bool _remember;
    private string _message = "";

    public string Email { get => _email; set => this.RaiseAndSetIfChanged(ref _email, value); }
    public string Password { get => _password; set => this.RaiseAndSetIfChanged(ref _password, value); }
    public bool Remember { get => _remember; set => this.RaiseAndSetIfChanged(ref _remember, value); }
    public string Message { get => _message; set => this.RaiseAndSetIfChanged(ref _message, value); }

    /// <summary>
    /// The account signed in this session, or null.
    /// </summary>
    public static string? SignedInAccount { get; private set; }

    public async Task LoginAsync(Window window)
    {
        Message = "Signing in...";
        try
        {
            using var client = new HttpClient();
            // Posts straight to AccountServerUrl; no path is added.
            using var response = await client.PostAsJsonAsync(Global.Options.AccountServerUrl, new { email = Email, password = Password, remember = Remember });
            // Any success status counts as signed in. The body is not read.
            if (response.IsSuccessStatusCode)
            {
                // Static, so it is kept for the whole process. Nothing here clears it.
                SignedInAccount = Email;
                Message = "Signed in as " + Email;
                Tools.WriteLine(Message, ConsoleColor.Green);
                Close(window);
                return;
            }

            // Every non-success status is shown this way, server errors included.
            Message = "Wrong e-mail or password";
        }
        catch (Exception e)
        {
            Message = "Sign-in failed: " + e.Message;
        }
    }
}
