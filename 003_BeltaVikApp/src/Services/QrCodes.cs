using System.Globalization;
using Avalonia.Media;
using QRCoder;

namespace BeltaVik.App.Services;

/// <summary>
/// The GUI's one dependency on a QR library, kept here instead of in the view model so the
/// decision stays testable and so swapping the encoder — if that ever matters — is one file.
/// </summary>
public static class QrCodes
{
    /// <summary>The code for <paramref name="text"/> as one vector path: it scales without
    /// blurring, and the window never holds a bitmap that a resizing would have to choose.</summary>
    public static Avalonia.Media.Geometry For(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var figure = new System.Text.StringBuilder();

        for (var y = 0; y < data.ModuleMatrix.Count; y++)
        {
            var row = data.ModuleMatrix[y];
            for (var x = 0; x < row.Length; x++)
            {
                if (!row[x]) continue;
                int run = 1;
                while (x + run < row.Length && row[x + run]) run++;
                figure.Append(CultureInfo.InvariantCulture, $"M{x},{y}h{run}v1h-{run}z");
                x += run - 1;
            }
        }

        return Avalonia.Media.Geometry.Parse(figure.ToString());
    }
}
