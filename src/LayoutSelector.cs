using UnityEngine;

public static class LayoutSelector
{
	// The PlayerPrefs key of the saved layout choice.
	const string LAYOUT_KEY = "LAYOUT";

	public static void ForgetLayout()
	{
		PlayerPrefs.DeleteKey(LAYOUT_KEY);
		PlayerPrefs.Save();
	}
}
