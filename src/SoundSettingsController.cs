using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives each registered button sound its own child object, active only while
/// GeneralSettings.ButtonSoundEnabled, so callers play a sound only when its object is active.
/// </summary>
public class SoundSettingsController : MonoBehaviour
{
    private readonly List<AudioSource> sounds = new List<AudioSource>();

    public AudioSource RegisterSound(AudioClip clip)
    {
        GameObject holder = new GameObject(clip.name);
        holder.transform.parent = transform;
        AudioSource source = holder.AddComponent<AudioSource>();
        source.clip = clip;
        holder.SetActive(GeneralSettings.ButtonSoundEnabled);
        sounds.Add(source);
        return source;
    }

    private void Update()
    {
        bool on = GeneralSettings.ButtonSoundEnabled;
        foreach (AudioSource source in sounds)
        {
            if (source != null && source.gameObject.activeSelf != on)
            {
                source.gameObject.SetActive(on);
            }
        }
    }
}
