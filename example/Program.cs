// The launcher: points BrivaVel at the tenant in the first argument and launches MainActivity.
using Android.Content;
using BrivaVel;
using Stubs;

var tenant = args.Length > 0 ? args[0] : "http://127.0.0.1:8000/";
Constants.MainUrl = tenant;
if (Uri.TryCreate(tenant, UriKind.Absolute, out var uri)) { Constants.AppUrls = [.. Constants.AppUrls, uri.Host]; }
Device.Launch(new Intent(null, typeof(MainActivity)));
