/*
 * Turns mouse input, or the most recent touch when platformIsEditor is false, into start, move and
 * end callbacks for subclasses, with a long-press check that fires once per touch. Update tracks
 * the start position, the previous frame's position and the start time.
 * SetTouchTypeAndTriggerEvent compares these against the sensitivity and trigger time, and
 * ResetAllVarOnTouchEnd restores the state before each OnTouchEnd. GetTouchedGameObj raycasts from
 * cam for subclasses.
 */
using UnityEngine;

namespace Luck
{
	public abstract class TouchHandler : MonoBehaviour
	{
		#region Variable
		
		[SerializeField]
		protected Camera cam;
		
		private Vector3 initialMousePos = Vector3.zero;
		
		private Vector3 currMousePos = Vector3.zero;
		private Vector3 prevMousePos = Vector3.zero;
		
		private Vector3 deltaMove = Vector3.zero;
		
		[SerializeField]
		protected float touchLongTriggTime;
		
		[SerializeField]
		protected float touchLongSensitivity = 20;
		
		private bool touchStarted = false;
		private bool touchIsMoving = false;
		
		private float touchStartTime;
		private float duration;
		
		public Vector3 collisionVector = new Vector3();
		
		private bool touchLongIsDone = false;
		
		private bool checkPosChange = true;
		
		public enum ScreenTouchType
		{
			TouchNormal,
			TouchLong
		};
		
		private ScreenTouchType touchType;
		#endregion
		
		private bool platformIsEditor = true;
		
		private void Start()
		{
			Input.multiTouchEnabled = true;
		}
		
		#region Abstract Methods
		
		protected abstract void OnTouchStart(Vector3 tapPositon, ScreenTouchType touchType);
		
		protected abstract void OnTouchMoved(Vector3 tapPosition, Vector3 deltaMove, float duration, ScreenTouchType touchType);
		
		protected abstract void OnTouchEnd(Vector3 tapPosition, float duration, ScreenTouchType touchType);
		
		#endregion
		
		protected virtual void OnTouchLong()
		{
			
		}
		
		protected Vector3 ConvertScreenToWorld(Vector3 tapPosition)
		{
			// ScreenToWorldPoint takes the z of tapPosition as the distance from the camera.
			return cam.ScreenToWorldPoint(tapPosition);
		}
		
		protected GameObject GetTouchedGameObj(Vector3 tapPosition)
		{
			if(cam != null)
			{
				RaycastHit hit;
				
				// The ray reaches from the camera across its clip range, and a hit also records
				// the hit point in collisionVector.
				if(Physics.Raycast(cam.ScreenPointToRay(tapPosition), out hit, cam.farClipPlane - cam.nearClipPlane))
				{
					collisionVector = hit.point;
					return hit.transform.gameObject;
				}
				else
					return null;
			}
			else
				return null;
		}
		
		void Update()
		{
			if(platformIsEditor)
			{
				currMousePos = Input.mousePosition;
				duration = Time.time - touchStartTime;
				// This is computed before prevMousePos is updated, so it is the movement since the
				// last frame.
				deltaMove = (currMousePos - prevMousePos);
				
				for(int i = 0; i < 1; i++)
				{
					if(Input.GetMouseButton(0) && !touchStarted)
					{
						currMousePos = Input.mousePosition;
						touchStarted = true;
						prevMousePos = currMousePos;
						initialMousePos = currMousePos;
						
						touchStartTime = Time.time;
						OnTouchStart(currMousePos, touchType);
					}
					else if(Input.GetMouseButton(0) && touchStarted)
					{
						touchIsMoving = true;
						SetTouchTypeAndTriggerEvent();
						
						prevMousePos = currMousePos;
						// When checkPosChange is true, a mouse that is held but still sends no
						// move events; when it is false, one is sent every held frame.
						if(checkPosChange)
						{
							if(deltaMove != Vector3.zero)
								OnTouchMoved(currMousePos, deltaMove, duration, touchType);
						}
						else
							OnTouchMoved(currMousePos, deltaMove, duration, touchType);
					}
					else if((Input.GetMouseButton(0) == false) && (touchStarted || touchIsMoving))
					{
						ResetAllVarOnTouchEnd();
						OnTouchEnd(currMousePos, duration, touchType);
					}
				}
			}
			else
			{
				Touch[] touches = Input.touches;
				
				duration = Time.time - touchStartTime;
				
				deltaMove = (currMousePos - prevMousePos);
				
				for(int i = 0; i < touches.Length; i++)
				{
					// Only the last touch in the array is tracked, so with two fingers down the
					// later one drives the events.
					if(i == (touches.Length - 1))
					{
						currMousePos = Input.GetTouch(i).position;
						
						if(Input.GetTouch(i).phase == TouchPhase.Began)
						{
							prevMousePos = currMousePos;
							initialMousePos = currMousePos;
							touchStartTime = Time.time;
							OnTouchStart(currMousePos, touchType);
						}
						else if(Input.GetTouch(i).phase == TouchPhase.Moved || Input.GetTouch(i).phase == TouchPhase.Stationary)
						{
							SetTouchTypeAndTriggerEvent();
							
							prevMousePos = currMousePos;
							OnTouchMoved(currMousePos, deltaMove, duration, touchType);
						}
						else
						{
							// Ended and Canceled phases both end the touch.
							ResetAllVarOnTouchEnd();
							OnTouchEnd(currMousePos, duration, touchType);
						}
					}
				}
			}
		}
		#region Helper Methods
		
		private void SetTouchTypeAndTriggerEvent()
		{
			float movementVariation = Vector3.Distance(initialMousePos, currMousePos);
			
			//Trigger event once when popup reachs touchLongTrigger value and hasn't finish triggering
			if(!touchLongIsDone && movementVariation <= touchLongSensitivity && duration >= touchLongTriggTime)
			{
				touchType = TouchHandler.ScreenTouchType.TouchLong;
				OnTouchLong();
				touchLongIsDone = true;
			}
		}
		
		private void ResetAllVarOnTouchEnd()
		{
			touchStarted = false;
			touchIsMoving = false;
			touchLongIsDone = false;
			touchType = TouchHandler.ScreenTouchType.TouchNormal;
			
			prevMousePos = Vector3.zero;
			initialMousePos = Vector3.zero;
			
			// Restoring true here means a subclass that clears CheckPosChange affects only the
			// current touch.
			checkPosChange = true;
		}
		
		#endregion
		
		
		#region Properties
		
		public bool CheckPosChange
		{
			get {
				return checkPosChange;
			}
			set {
				checkPosChange = value;
			}
		}
		
		#endregion
	}
}
