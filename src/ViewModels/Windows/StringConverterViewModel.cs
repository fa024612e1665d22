using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AvaloniaEdit.Document;
using ReactiveUI;
using MelroFen.Create;

namespace MelroFen.ViewModels.Windows;

/// <summary>
/// Converts text to a VHDP hex string (x"48") or a byte array (ROM: (x"48", x"69")) and back.
/// </summary>
public class StringConverterViewModel : ViewModelBase
{
    private TextDocument _source = new();
    private TextDocument _result = new();

    public TextDocument Source
    {
        get => _source;
        set => this.RaiseAndSetIfChanged(ref _source, value);
    }

    public TextDocument Result
    {
        get => _result;
        set => this.RaiseAndSetIfChanged(ref _result, value);
    }

    public void Convert(string mode)
    {
        var text = Source.Text;
        Result.Text = mode switch
        {
            "StringToHEX" => new PostStringReplacer().StringToHex(text),
            "StringToROM" => "(" + string.Join(", ", Encoding.Latin1.GetBytes(text).Select(b => "x\"" + b.ToString("x2") + "\"")) + ")",
            "HEXToString" => HexToString(Regex.Match(text, "x\"([0-9a-fA-F\\s]*)\"") is { Success: true } m ? m.Groups[1].Value : text),
            "ROMToString" => HexToString(string.Concat(Regex.Matches(text, "x\"([0-9a-fA-F]{1,2})\"").Select(m => m.Groups[1].Value.PadLeft(2, '0')))),
            _ => Result.Text
        };
    }

    private static string HexToString(string hex)
    {
        // Everything but hex digits is dropped. An odd count loses its last digit: "486" gives one
        // byte, 0x48.
        hex = Regex.Replace(hex, "[^0-9a-fA-F]", "");
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++) bytes[i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return Encoding.Latin1.GetString(bytes);
    }
}
