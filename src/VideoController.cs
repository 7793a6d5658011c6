/*
 * Each load_ method stores a fixed movie file name in movie_name and calls play_video, which plays
 * it full screen on a black background.
 */
using UnityEngine;

public class VideoController : MonoBehaviour {
	[SerializeField] private GameObject Root;
	[SerializeField] private GameObject PlayButton;
	[SerializeField] private GameObject MovieFrame;
	[SerializeField] private UILabel text;

    /// <summary>
    /// Stays empty until a load_ method runs, so play_video does nothing before then.
    /// </summary>
    string movie_name = string.Empty;

    public void play_video() {
        if (movie_name != string.Empty)
        {
            // CancelOnInput lets any touch end playback early.
            Handheld.PlayFullScreenMovie(movie_name, Color.black, FullScreenMovieControlMode.CancelOnInput);
        }
    }

    public void load_calibrate() {
        movie_name = "how to calibrate.mp4";
        play_video();
    }

    public void load_calibrate_ipad()
    {
        movie_name = "How to calibrate ipad.mp4";
        play_video();
    }

    public void load_charge()
    {
        movie_name = "How to charge.mp4";
        play_video();
    }

    public void load_clean()
    {
        movie_name = "How to clean the wheels.mp4";
        play_video();
    }

}
