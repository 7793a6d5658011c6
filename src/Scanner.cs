/*
 * Singleton that wraps the code scanner plugin and forwards one result to whichever callback
 * started the latest scan; cancelling or closing the scanner delivers null.
 */
using UnityEngine;

public class Scanner : eltero.MonoSingleton<Scanner>
{
    public delegate void OnScanDelegate(string data);
    OnScanDelegate m_onScan;

    public void Scan(OnScanDelegate onScan)
    {
        // Starting a new scan first ends a pending one by giving its callback null.
        if(this.m_onScan !=null)
        {
            this.m_onScan(null);
            this.m_onScan = null;
        }
        m_onScan = onScan;
        EasyCodeScanner.launchScanner(true, "Scanning...", 64, true);
    }
 
    void Awake()
    {
       // Setup native event listeners
        EasyCodeScanner.OnScannerMessage += onScannerMessage;
        EasyCodeScanner.OnScannerEvent += onScannerEvent;
        EasyCodeScanner.Initialize();
    }

    void OnDestroy()
    {
        // Remove the native event listeners
        EasyCodeScanner.OnScannerMessage -= onScannerMessage;
        EasyCodeScanner.OnScannerEvent -= onScannerEvent;
    }

    void onScannerMessage(string data)
    {
        var cb = Instance.m_onScan;
        // The callback is cleared before it runs, so each one fires at most once, even if it
        // starts another scan.
        Instance.m_onScan = null;
        if(cb!=null)
        {
            cb(data);
        }
    } // end onScannerMessage

    void onScannerEvent(string eventStr)
    {
        if (eventStr == "EVENT_CLOSED")
        {
            var cb = Instance.m_onScan;
            Instance.m_onScan = null;
            if(cb!=null)
            {
                cb(null);
            }
        }
    } // end onScannerEvent
} // end Scanner
