// Stand-in for the EasyCodeScanner camera plug-in (a barcode scanner): there is no camera, so a launch
// "scans" the code the host gives (EasyCodeScanner.NextCode, once; else the SCANNER_CODE environment
// variable) and raises OnScannerMessage(code), or OnScannerEvent("EVENT_CLOSED") when there is none.
using System;
using UnityEngine;

public static class EasyCodeScanner
{
    public static event Action<string> OnScannerMessage;
    public static event Action<string> OnScannerEvent;
    public static event Action<string> OnDecoderMessage;

    public static string NextCode { get; set; }

    static bool initialized;

    public static void Initialize() { initialized = true; }

    public static void launchScanner(bool beep, string message, int timeout, bool frontCam)
    {
        if (!initialized) { Debug.LogError("EasyCodeScanner: launchScanner called before Initialize"); return; }
        var code = NextCode ?? Environment.GetEnvironmentVariable("SCANNER_CODE");
        NextCode = null;
        Debug.Log("EasyCodeScanner: " + message + " -> " + (string.IsNullOrEmpty(code) ? "closed, nothing scanned" : code));
        if (string.IsNullOrEmpty(code)) OnScannerEvent?.Invoke("EVENT_CLOSED");
        else OnScannerMessage?.Invoke(code);
    }
}
