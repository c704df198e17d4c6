using UnityEngine;

// Ends the test ride once its animation has run for rideLength seconds.
public class AnimEnded : MonoBehaviour
{
	[SerializeField] private DemoParser demoParser;
	[SerializeField] private float rideLength = 30f;

	private float elapsed;
	private bool running;

	public void Started()
	{
		elapsed = 0;
		running = true;
	}

	public void ResetData()
	{
		elapsed = 0;
		running = false;
	}

	void Update()
	{
		if (!running)
			return;

		elapsed += Time.deltaTime;
		if (elapsed >= rideLength)
		{
			// StopSending calls ResetData.
			demoParser.StopSending();
		}
	}
}
