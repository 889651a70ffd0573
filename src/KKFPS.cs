/*
 * Shows a frame rate in the UI Text on the same GameObject. A coroutine recalculates it every
 * updatePeriod seconds of real time by dividing frames rendered by elapsed real time. OnEnable
 * stops all coroutines before starting the loop, so it replaces the one Awake starts and only one
 * runs.
 */
using UnityEngine;

public class KKFPS : MonoBehaviour
{
	[System.NonSerialized]
	private UnityEngine.UI.Text fpsLabel;
	[System.NonSerialized]
	private int lastFrame;
	[System.NonSerialized]
	private float lastTime;

	[SerializeField, Range(0.25f, 1f)]
	private float updatePeriod = 0.5f;
	//-------------------------------------------------------------------------
	void Awake()
	{
		// Requires a Text component here; without one, the next line throws.
		this.fpsLabel = this.GetComponent<UnityEngine.UI.Text>();
		this.fpsLabel.text = "READY";

		this.lastFrame = Time.frameCount;
		this.lastTime = Time.realtimeSinceStartup;
		this.StartCoroutine(ItrWait());
	}
	//-------------------------------------------------------------------------
	void OnEnable()
	{
		StopAllCoroutines();
		this.StartCoroutine(ItrWait());
	}
	//-------------------------------------------------------------------------
	void OnDisable()
	{
		StopAllCoroutines();
	}
	//-------------------------------------------------------------------------
	private System.Collections.IEnumerator ItrWait()
	{
		while (true)
		{
			// A real-time wait, unaffected by Time.timeScale. The period is limited to 0.25..1 s
			// in the Inspector.
			yield return new WaitForSecondsRealtime(this.updatePeriod);

			int diff = Time.frameCount - this.lastFrame;
			float timeDiff = Time.realtimeSinceStartup - this.lastTime;

			this.lastFrame = Time.frameCount;
			this.lastTime = Time.realtimeSinceStartup;

			// Example: 30 frames over 0.5 s shows "60.0 FPS".
			string fps = string.Format("{0:0.0} FPS", diff / timeDiff);

			this.fpsLabel.text = fps;
		}
	}
	//-------------------------------------------------------------------------
	public float UpdatePeriod
	{
		get
		{
			return this.updatePeriod;
		}
	}
}
