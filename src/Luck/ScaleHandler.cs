/*
 * Stretches this transform horizontally, and also vertically when evenScale is set, by the
 * screen's aspect ratio relative to 1024x768.
 */
using UnityEngine;

namespace Luck
{
	public class ScaleHandler : MonoBehaviour
	{
				private float width = 1024;
				private float height = 768;
		
		[SerializeField]
		private bool evenScale;
		
		private void Start()
		{
			float deviceWidth = Screen.width;
			float deviceHeight = Screen.height;
			
			// This equals the screen aspect over 4:3; a 1920x1080 screen gives 1920 / 1440 = 1.33.
			float scaleValue = deviceWidth / (width * (deviceHeight / height));


			if(evenScale)
			{
				transform.localScale = new Vector3(
				transform.localScale.x * scaleValue,
				transform.localScale.y * scaleValue,
				1);
			}
			else{
			transform.localScale = new Vector3(
			transform.localScale.x * scaleValue,
			transform.localScale.y,
			1);
			}
            
		}
	}
}
