/*
 * Keeps a fixed number of reusable textures and hands out the least recently used one. Each slot
 * stores the counter value of its last use, and GetLRUTexture picks the lowest. On first use it
 * creates the texture; otherwise it tells the previous owner through its delegate before handing
 * the texture on. MarkUsed raises a slot's counter. MarkFree sets it to zero so that slot is
 * reused first without an eviction notice. Clean destroys all textures and restarts the counter.
 */
using UnityEngine;

public class SimpleTextureCache {
	struct Item {
		public Texture2D texture;
		public ulong lastUsedFrame;
		public OnTextureEvicted onEvictedDelegate;
	}
	
	public delegate void OnTextureEvicted(Texture2D texture);
	
	Item[] mItems;
	int mInitialWidth;
	int mInitialHeight;
	ulong mCurFrame;
	
	public SimpleTextureCache(int initialTexWidth, int initialTexHeight, int cacheSize) {
		mItems = new Item[cacheSize];
		mInitialWidth = initialTexWidth;
		mInitialHeight = initialTexHeight;
	}
	
	public int CacheSize {
		get { return mItems != null ? mItems.Length : 0; }
	}
	
	public Texture2D GetLRUTexture(OnTextureEvicted evictedDelegate) {
		// find LRU texture
		if (mItems.Length == 0) {
			return null;
		}
		
		int LRUIndex = -1;
		ulong lowestTimestamp = ulong.MaxValue;
		// Strict < keeps the first of equal timestamps, and every stored value is below
		// ulong.MaxValue, so a slot is always found; with two slots, calls get slot 0, slot 1,
		// then slot 0 again.
		for (int i = 0; i < mItems.Length; ++i) {
			if (mItems[i].lastUsedFrame < lowestTimestamp) {
				lowestTimestamp = mItems[i].lastUsedFrame;
				LRUIndex = i;
			}
		}
		
		// update LRU texture timestamp and return it
		Item lruItem = mItems[LRUIndex];
		if (lruItem.texture == null) {
			// create texture if it's null
			lruItem.texture = new Texture2D(mInitialWidth, mInitialHeight, TextureFormat.ARGB32, false);
		} else if (lruItem.onEvictedDelegate != null) {
			// texture will be evicted from cache
			lruItem.onEvictedDelegate(lruItem.texture);
		}
		
		lruItem.lastUsedFrame = ++mCurFrame;
		lruItem.onEvictedDelegate = evictedDelegate;
		// Item is a struct, so the edited copy must be written back into the array.
		mItems[LRUIndex] = lruItem;
		return lruItem.texture;
	}
	
	public void MarkUsed(Texture2D texture) {
		for(int i = 0; i < mItems.Length; ++i) {
			if(mItems[i].texture == texture) {
				Item item = mItems[i];
				item.lastUsedFrame = ++mCurFrame;
				mItems[i] = item;
				return;
			}
		}
		
		Debug.LogWarning("SimpleTextureCache: could not find texture in cache: " + texture);
	}
	
	public void MarkFree(Texture2D texture) {
		for(int i = 0; i < mItems.Length; ++i) {
			if(mItems[i].texture == texture) {
				Item item = mItems[i];
				item.lastUsedFrame = 0;
				item.onEvictedDelegate = null;
				mItems[i] = item;
				return;
			}
		}
		
		Debug.LogWarning("SimpleTextureCache: could not find texture in cache: " + texture);
	}	
	
	public void Clean() {
		for(int i = 0; i < mItems.Length; ++i) {
			Item item = mItems[i];
			item.lastUsedFrame = 0;
			item.onEvictedDelegate = null;
			if (item.texture != null) {
				GameObject.Destroy(item.texture);
				item.texture = null;
			}
			mItems[i] = item;
		}
		
		mCurFrame = 0;
	}
}
