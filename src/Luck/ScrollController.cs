/*
 * Drives a horizontal carousel of game cells each LateUpdate. Cells shrink with distance from
 * scrollCam, and the cell whose "Selected" child is most opaque gets its collider and first sprite
 * enabled. Cells near the camera light up their "Selected" child and become SelectedCell. The
 * class then honours a pending SelectGameType request, records the cell nearest the camera on x,
 * and updates the arrows and click sound when that index changes; ScrollLeft and ScrollRight move
 * the UIScrollView by a fixed step.
 */
using UnityEngine;

namespace Luck
{
	public class ScrollController : MonoBehaviour
	{
        public bool ignoreTouchForFrameHack;

		[SerializeField]
		private bool addZoomFactor;
		
		[SerializeField]
		private GameObject[] gamesGObjArr;
		
		[SerializeField]
		private GameObject scrollCam;

		public int currCellIndex;
		private int prevCellIndex = 1;

		private float minScale = 0.5f;
		private float maxScale = 0.9f;
		private float maxDistanceRange = 1.0f;
		
		private float initialXPos;
		private bool isTouchingGalleryScrollView;
		
		private float currTouchPosX;
		private float dist;
		
		//the current selected cell on screen
		private GameObject selectedCell;

    public GameObject LeftArrow;
    public GameObject RightArrow;

    public string[] matchingText;

    public GameObject matchTextDisplay;
		
		public void Start()
		{
			//initializes
			prevCellIndex = currCellIndex > 0 ? currCellIndex - 1 : 1;

      RightArrow.SetActive(true);
      LeftArrow.SetActive(true);

      if(audioClip) 
      {
        SoundSettingsController soundController = FindObjectOfType<SoundSettingsController>();

        if(soundController) 
        {
          audio_source = soundController.RegisterSound(audioClip);
        }
      }
		}

    void OnEnable()
    {
      RightArrow.SetActive(true);
      LeftArrow.SetActive(true);
    }
		
		
		int cellBlockFadeIndex = -1;
		void LateUpdate()
		{
			ignoreTouchForFrameHack = false;

			if(addZoomFactor)
			{
				float distance;
				float relativeDist;
				float colorAlpha;
				float newScale;
				
                // This is read before the glow alphas for this frame are written below, so it
                // reflects the previous frame's values.
                int maxAlphaCellIndex = GetMaxAlphaIndex();
				for (int i=0; i < gamesGObjArr.Length; i++)
				{
					distance = Vector3.Distance(scrollCam.transform.position,gamesGObjArr[i].transform.position);
					distance = Mathf.Clamp(distance,0,maxDistanceRange);
					relativeDist = distance/maxDistanceRange;
					// Scale runs linearly from 0.9 at the camera down to 0.5 at a distance of 1 or
					// more; a distance of 0.25 gives 0.8.
					newScale = maxScale - (( relativeDist) * (maxScale - minScale)) ;
					
					gamesGObjArr[i].transform.localScale = new Vector3(newScale,newScale,1.0f);

          bool enableObj = maxAlphaCellIndex == i;

          UISprite[] sprites = gamesGObjArr[i].GetComponentsInChildren<UISprite>();

          if(sprites.Length > 0)
          {
            // The first UISprite in hierarchy order shows only on the chosen cell, and the second
            // shows only on the others.
            UISprite rising_sprite = gamesGObjArr[i].GetComponentsInChildren<UISprite>()[0];

            if(rising_sprite)
            {
              rising_sprite.enabled = enableObj;
            }
          }

          if(sprites.Length > 1)
          {
            UISprite steady_sprite = gamesGObjArr[i].GetComponentsInChildren<UISprite>()[1];

            if(steady_sprite)
            {
              steady_sprite.enabled = !enableObj;
            }
          }

          BoxCollider box_component = gamesGObjArr[i].GetComponentInChildren<BoxCollider>();

          if(box_component)
          {
            box_component.enabled = enableObj;
          }

					// Cells more than half of maxDistanceRange away from the camera lose their
					// glow.
					if(relativeDist > 0.500f)
					{
						colorAlpha = 0;
					}
					else
					{
                        colorAlpha = 1;
						
						if(gamesGObjArr[i].gameObject.activeSelf)
						{
							//this is used to get the currently selected cell
							selectedCell = gamesGObjArr[i].gameObject;
							
							if(matchTextDisplay)
							{
								if(  matchTextDisplay.activeSelf)
								{
									// matchingText is indexed like gamesGObjArr and needs at least
									// as many entries; an empty entry leaves the previous label
									// text in place.
									if(matchingText[i] != string.Empty)
									{
										matchTextDisplay.GetComponent<UILabel>().text = matchingText[i];
									}
								}
							}
						}
					}

                    SpriteGlowOnZoomIn(colorAlpha, gamesGObjArr[i].transform);
				}
			}

      if(needToSelect)
      {
        // The flag is cleared first so a request set through SelectGameType scrolls only once;
        // Vortex leaves the view unchanged.
        needToSelect = false;

        switch(needToSelectGameType)
        {
          case Constants.GameTypes.TimeMachine:
            ScrollLeft();
            break;
          case Constants.GameTypes.Equilebrium:
            ScrollRight();
            break;
          case Constants.GameTypes.Vortex:
          default:
            break;
        }
      }

      currCellIndex = GetClosestCellIndex();
      ResolveArrows();
      prevCellIndex = currCellIndex;
		}

        private void SpriteGlowOnZoomIn(float alpha, Transform cell)
        {
            // A value of -1 applies the glow to every cell, and any other index exempts that cell.
            // Every cell needs a child named "Selected".
            if (cellBlockFadeIndex == -1)
            {

                UIWidget widgetObj = cell.FindChild("Selected").GetComponent<UIWidget>();

                if (widgetObj)
                {
                    widgetObj.color = new Color(widgetObj.color.r, widgetObj.color.g, widgetObj.color.b, alpha);
                }
            }
            else
            {
                    if (cell != gamesGObjArr[cellBlockFadeIndex].transform)
                    {
                        UIWidget widgetObj = cell.FindChild("Selected").GetComponent<UIWidget>();

                        if (widgetObj)
                        {
                            widgetObj.color = new Color(widgetObj.color.r, widgetObj.color.g, widgetObj.color.b, alpha);
                        }
                    }
            }
        }

    void ResolveArrows()
    {
      if(prevCellIndex != currCellIndex)
      {
        {
          int activeCellCount = 0;

          foreach(GameObject go in gamesGObjArr)
          {
            if(go.activeInHierarchy)
            {
              activeCellCount++;
            }
          }

          // The last-index check comes first, so with one active cell, index 0 hides the right
          // arrow and keeps the left one.
          if(currCellIndex == activeCellCount - 1)
          {
            RightArrow.SetActive(false);
            LeftArrow.SetActive(true);
          }
          else if(currCellIndex == 0)
          {
            LeftArrow.SetActive(false);
            RightArrow.SetActive(true);
          }
          else
          {
            RightArrow.SetActive(true);
            LeftArrow.SetActive(true);
          }
        }

        // The sound plays once for each change of the closest cell, including the first frame.
        if(audio_source)
        {
          audio_source.Play();
        }
      }
    }
		
		public void PlayDeleteCellAnimation(int cellIndex)
		{
			AnimationController animObj = gamesGObjArr[cellIndex].GetComponent<AnimationController>();
			
			// The coroutine runs on this component rather than on the cell, and when it ends the
			// view is scrolled by 0.01.
			StartCoroutine(animObj.PlayFadeOut(delegate()
	    {
	      this.scrollView.Scroll(.01f);
	    }));
		}

		public void PlayInsertCellAnimation(int cellIndex)
		{
			AnimationController animObj = gamesGObjArr[cellIndex].GetComponent<AnimationController>();
			
			StartCoroutine(animObj.PlayFadeIn(null));
		}
		
		private int GetMaxAlphaIndex()
		{
			float maxAlpha = -1;
			int selctIndex = 0;
			
			for (int i=0; i < gamesGObjArr.Length; i++)
			{
				UIWidget widgetObj = gamesGObjArr[i].transform.FindChild("Selected").GetComponent<UIWidget>();
				if(widgetObj)
				{
					// The strict comparison keeps the first of several equal alphas; if no widgets
					// are found, index 0 is returned.
					if(widgetObj.color.a > maxAlpha)
					{
						selctIndex = i;
						maxAlpha = widgetObj.color.a;
					}
				}
			}
			
			return selctIndex;
		}
		
		private int GetClosestCellIndex()
		{
			// Distance is measured on x only; a cell 10000 or more away, or an empty array, gives
			// -1.
			float smallestDistVal = 10000;
			float dist = 0;
			int selctIndex = -1;
			
			for (int i=0; i < gamesGObjArr.Length; i++)
			{
				dist = Mathf.Abs(gamesGObjArr[i].transform.position.x - scrollCam.transform.position.x);
				if(dist < smallestDistVal)
				{
					selctIndex = i;
					smallestDistVal = dist;
				}
			}
			
			return selctIndex;
		}
		
		#region Properties
		
		public GameObject SelectedCell
		{
			get {
				return selectedCell;
			}
			set {
				selectedCell = value;
			}
		}
		
		#endregion
		
		#region Button Methods
		
		[SerializeField]
		private AudioClip audioClip;

		private AudioSource audio_source;
		
		//scroll the left button
		public void ScrollLeft()
		{
							// Mathf.Abs fixes the direction whatever sign is set in
							// scrollButtonStrength: left scrolls by a positive amount and right by
							// a negative one.
							scrollView.Scroll(Mathf.Abs(scrollButtonStrength));
		}
		
		//scroll the right button
		public void ScrollRight()
		{
							scrollView.Scroll(-(Mathf.Abs(scrollButtonStrength)));
		}

		[SerializeField]
		private UIScrollView scrollView;
		
		[SerializeField]
		private float scrollButtonStrength;
		
		private bool needToSelect;
		
		private Constants.GameTypes needToSelectGameType = Constants.GameTypes.Vortex;
		public Constants.GameTypes SelectGameType
		{
			get{return needToSelectGameType;}
			set{
						needToSelectGameType = value;
						// Setting any value, even the current one, queues one scroll for the next
						// LateUpdate.
						needToSelect = true;
			}
		}
		#endregion
	}
}
