using UnityEngine;

public class EasyCodeScannerExample : MonoBehaviour 
{
	public Renderer PlaneRender;

	/// <summary>
	/// Static, so it is shared by all instances. Start clears it.
	/// </summary>
	private static string dataStr;

	void Start() 
	{
		dataStr = string.Empty;
		EasyCodeScanner.Initialize();	// Init Easy Code Scanner

		// Attach listeners to required events			
		EasyCodeScanner.OnScannerMessage += onScannerMessage;
		EasyCodeScanner.OnScannerEvent += onScannerEvent;
		EasyCodeScanner.OnDecoderMessage += onDecoderMessage;
	}

	/// <summary>
	/// The handlers are attached to EasyCodeScanner's events. Removing them stops calls into a
	/// destroyed object.
	/// </summary>
	void OnDestroy()
	{
		// Detach listeners
		EasyCodeScanner.OnScannerMessage -= onScannerMessage;
		EasyCodeScanner.OnScannerEvent -= onScannerEvent;
		EasyCodeScanner.OnDecoderMessage -= onDecoderMessage;
	}

	public void Update()
	{
		// In Unity, Escape is also the Android back button.
		if (Input.GetKeyDown(KeyCode.Escape)) 
			Application.Quit();
	}

	void OnGUI()
	{
		if (GUI.Button(new Rect(10, 125, 300, 100), "Launch scanner")) 
			EasyCodeScanner.launchScanner(
				true, 	// play beep
				"Scanning...", // display message
				-1, // timeout (ms)
				true // use frontcam
		);

		// TextArea returns the edited text, so assigning it back keeps user edits until a scan
		// callback overwrites it.
		dataStr = GUI.TextArea(new Rect(10, 275, 300, 100), dataStr);
	}

	void onScannerMessage(string data)	// Scanning data
	{
		Debug.Log ("EasyCodeScannerExample - onScannerMessage data=:" + data);
		dataStr = data;
	}

	void onScannerEvent(string eventStr)	// Scanning events: onPermissionDenied[may contain more info], onInitComplete, onInitFailed
	{
		Debug.Log ("EasyCodeScannerExample - onScannerEvent:" + eventStr);
	}

	void onDecoderMessage(string data)	// Data decoded from Bitmap (camera is not used in this method so no playing beep here)
	{
		Debug.Log ("EasyCodeScannerExample - onDecoderMessage data:" + data);
		dataStr = data;
	}
}
