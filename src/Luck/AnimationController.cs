/*
 * Fades NGUI widgets or a whole UIPanel in and out by stepping alpha once per frame in a
 * coroutine, or replays the object's legacy Animation clip. Start caches the clip name and, when
 * no widgets are assigned, falls back to this object's own UIWidget. The chosen trigger then
 * starts animType on Start or OnEnable. When a fade finishes, OnAnimationCompletion may show or
 * hide the object and notify another object through SendMessage, and then the caller's optional
 * callback runs.
 */
using UnityEngine;
using System.Collections;

namespace Luck
{
  public class AnimationController : MonoBehaviour
  {
    public enum AnimationType
    {
      TimeLine,
      FadeIn,
      FadeOut,
      FadeOutIn
    };

    public enum AnimationTriggerTime
    {
      None,
      OnStart,
      OnEnable
    };

    public enum AnimEndActions
    {
      None,
      ShowHide,
      Scale
    };

    public delegate void onAnimationEnd();

    [SerializeField]
    private UIWidget[] widgetArr;

    [SerializeField]
    private AnimationType animType;

    [SerializeField]
    private AnimationTriggerTime animTrigger;

    [SerializeField]
    private AnimEndActions animEndAction;
		
		[SerializeField]
    private string functionName;
		
		[SerializeField]
		private GameObject functionGameObj;
		
		[SerializeField]
		private float speed = 0.01f;
		
		[SerializeField]
		private float speedScale;
		
		[SerializeField]
		private bool canDisableCollider;
		
		private string currClipName;

		private void Start()
		{
			// The clip name is read only once, here, so the TimeLine case in StartAnimation
			// replays whatever clip was the default at Start.
			if(GetComponent<Animation>() != null)
			{
				currClipName = GetComponent<Animation>().clip.name;
			}
			
			// With an empty array the fade loops tint only this object's UIWidget; that entry may
			// be null if there is none, and the loops skip null entries.
			if(widgetArr.Length == 0)
			{
				widgetArr = new UIWidget[1];
				widgetArr[0] = gameObject.GetComponent<UIWidget>();
			}
			
			if(animTrigger == AnimationTriggerTime.OnStart)
			{
				StartAnimation(animType);
			}
		}

    void OnEnable()
    {
      if(animTrigger == AnimationTriggerTime.OnEnable)
      {
        StartAnimation(animType);
      }
    }

    public void StartAnimation(AnimationType animationType)
    {
      // Storing the type means later OnStart or OnEnable triggers replay the last requested type
      // instead of the serialized one.
      animType = animationType;
      switch(animType)
      {
        case AnimationType.TimeLine:
          if(gameObject.GetComponent<Animation>() != null)
          {
            gameObject.GetComponent<Animation>().Stop();

            if(gameObject.GetComponent<Animation>()[currClipName] != null)
            {
              // speedScale replaces the clip's playback speed on every call, so a value of zero
              // leaves the clip frozen at its start.
              gameObject.GetComponent<Animation>()[currClipName].speed = speedScale;
            }

            gameObject.GetComponent<Animation>().Play(currClipName);
          }
          break;

        case AnimationType.FadeIn:
          StartCoroutine(PlayFadeIn(null));
          break;

        case AnimationType.FadeOut:
          StartCoroutine(PlayFadeOut(null));
          break;
      }
    }

    public IEnumerator PlayFadeIn(onAnimationEnd animEnd)
    {
			// The BoxCollider stays disabled after the fade; only a ShowHide fade-in turns the
			// object's Collider back on, in OnAnimationCompletion.
			if(canDisableCollider)
			{
				if(gameObject.GetComponent<BoxCollider>() != null)
				{
					gameObject.GetComponent<BoxCollider>().enabled = false;
				}
			}

			UIPanel uiPanel = gameObject.GetComponent<UIPanel>();
      float alpha = 0;

      while(alpha < 1)
      {
        // Alpha rises by speed each frame and is clamped to 1, so the default of 0.01 takes 100
        // frames; speed must be above zero or the loop never ends.
        alpha = alpha + speed > 1 ? 1 : alpha + speed;
				
				if(uiPanel  != null)
				{
					// A UIPanel's alpha tints all of its children at once, so the widget array is
					// ignored whenever a panel is present.
					uiPanel.alpha = alpha;
				}
        else
				{
          for(int i=0; i < widgetArr.Length; i++)
          {
            if(widgetArr[i] != null)
            {
              widgetArr[i].color = new Color(widgetArr[i].color.r, widgetArr[i].color.g, widgetArr[i].color.b, alpha);
            }
          }
				}
				
        yield return new WaitForEndOfFrame();
      }

      OnAnimationCompletion(AnimationType.FadeIn);

      if(animEnd != null)
      {
        animEnd();
      }
    }

    public IEnumerator PlayFadeOut(onAnimationEnd animEnd)
    {
			if(canDisableCollider)
			{
				if(gameObject.GetComponent<BoxCollider>() != null)
				{
					gameObject.GetComponent<BoxCollider>().enabled = false;
				}
			}

			UIPanel uiPanel = gameObject.GetComponent<UIPanel>();
      float alpha = 1;

      while(alpha > 0)
      {
        alpha = alpha - speed < 0 ? 0 : alpha - speed;
				
				if(uiPanel  != null)
				{
					uiPanel.alpha = alpha;
				}
        else
				{
          for(int i=0; i < widgetArr.Length; i++)
          {
            if(widgetArr[i] != null)
            {
              widgetArr[i].color = new Color(widgetArr[i].color.r, widgetArr[i].color.g, widgetArr[i].color.b, alpha);
            }
          }
				}
        
        yield return new WaitForEndOfFrame();
      }

      OnAnimationCompletion(AnimationType.FadeOut);

      if(animEnd != null)
      {
        animEnd();
      }
    }

    public void FadeOutIn()
    {
      FadeOutIn(true);
    }

    public void FadeOutIn(bool isFadingOut)
    {
      if(isFadingOut)
      {
        StartCoroutine(PlayFadeOut(null));
      }
      else
      {
        StartCoroutine(PlayFadeIn(null));
      }
    }

    private void OnAnimationCompletion(AnimationType anim)
    {
      if(animEndAction == AnimEndActions.ShowHide)
      {
        if(anim == AnimationType.FadeIn)
        {
          gameObject.SetActive(true);

          if(gameObject.GetComponent<Collider>() != null)
          {
            gameObject.GetComponent<Collider>().enabled = true;
          }
        }
        else if(anim == AnimationType.FadeOut)
        {
          gameObject.SetActive(false);
					
					// The message carries this GameObject as its argument and is sent only when
					// both a method name and a receiver are set.
					if(functionName != string.Empty && functionGameObj != null)
	        functionGameObj.SendMessage(functionName,gameObject);
        }
      }
    }

  }

}
