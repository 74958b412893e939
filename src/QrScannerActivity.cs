/*
 * Opens the camera app as soon as it is created and decodes a QR code from the returned picture.
 * The decoded text goes back with Result.Ok. A failed capture, or a picture where nothing decodes,
 * shows a toast and returns Result.Canceled. The activity finishes after this single capture.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Widget;

namespace BrivaVel;

// Returns the QR code on a camera picture as "scaneddata".
[Activity(Label = "@string/app_name", Theme = "@style/MyTheme.Main")]
public class QrScannerActivity : Activity
{
    private const int REQUESTCODE_Camera = 1;

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        // Without EXTRA_OUTPUT the camera returns only a small thumbnail bitmap in the "data"
        // extra, which is what gets decoded.
        StartActivityForResult(new Intent(MediaStore.ActionImageCapture), REQUESTCODE_Camera);
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        // A non-Ok result, missing extras or non-bitmap data all end in null and the cancel path.
        var scanned = resultCode == Result.Ok ? Decode(data?.Extras?.Get("data") as Bitmap) : null;
        if (scanned == null)
        {
            Toast.MakeText(this, "No QR code found", ToastLength.Short).Show();
            SetResult(Result.Canceled, null);
        }
        else { SetResult(Result.Ok, new Intent().PutExtra("scaneddata", scanned)); }
        Finish();
    }

    private static string Decode(Bitmap bitmap)
    {
        if (bitmap == null) { return null; }
        // GetPixels fills one packed ARGB int per pixel, row by row with stride Width.
        var pixels = new int[bitmap.Width * bitmap.Height];
        bitmap.GetPixels(pixels, 0, bitmap.Width, 0, 0, bitmap.Width, bitmap.Height);
        var bytes = new byte[pixels.Length * 4];
        // Copies the ints' raw bytes; on a little-endian device 0xFF112233 becomes 33 22 11 FF,
        // which is the B, G, R, A order BGRA32 expects.
        Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
        var source = new ZXing.RGBLuminanceSource(bytes, bitmap.Width, bitmap.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
        // Null when no barcode is found.
        return new ZXing.BarcodeReaderGeneric().Decode(source)?.Text;
    }
}
