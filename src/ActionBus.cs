using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs actions queued from other threads on the main thread, in order, once per frame.
/// </summary>
public class ActionBus : MonoBehaviour
{
	private static ActionBus instance;
	private readonly Queue<Action> actions = new Queue<Action>();

	public static ActionBus Instance()
	{
		return instance;
	}

	void Awake()
	{
		instance = this;
	}

	public void Add(Action action)
	{
		lock (actions)
		{
			actions.Enqueue(action);
		}
	}

	void Update()
	{
		// Taken one at a time, so an action that throws leaves the rest for the next frame.
		while (true)
		{
			Action action;
			lock (actions)
			{
				if (actions.Count == 0)
				{
					return;
				}
				action = actions.Dequeue();
			}
			action();
		}
	}
}
