/*
 * On Start a flagged panel registers itself with the scene controller, and clicking an object
 * tagged "Blocker" fades it out through its AnimationController.
 */
using UnityEngine;

namespace Luck
{
	public class TriggerController : MonoBehaviour
	{
		[SerializeField]
		private bool isPanel;
		
		[SerializeField]
		private BaseSceneController baseSceneController;
		
		private void Start()
		{
			if(this.isPanel)
			{
				baseSceneController.PopulatePanel(this.gameObject);
			}
		}

		private void OnClick()
		{
			if(this.gameObject.tag == "Blocker")
			{
				StartCoroutine(GetComponent<AnimationController>().PlayFadeOut(null));
			}
		}
		
	}
}
