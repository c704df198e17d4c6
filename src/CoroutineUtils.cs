/*
 * Small coroutine helpers: run routines one after another, call an action after a delay, just
 * wait, or call an action and then yield once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class CoroutineUtils
{
    /// <summary>
    /// Each routine is started on mb, and the next one starts only after the previous one has
    /// finished.
    /// </summary>
    public static IEnumerator Chain(MonoBehaviour mb, params IEnumerator[] actions)
    {
        foreach(IEnumerator routine in actions)
        {
            yield return mb.StartCoroutine(routine);
        }
    }

    public static IEnumerator DelaySeconds(System.Action action, float delay)
    {
        yield return new WaitForSeconds(delay);
        action();
    }

    public static IEnumerator WaitForSeconds(float time)
    {
        yield return new WaitForSeconds(time);
    }

    public static IEnumerator Do(System.Action action)
    {
        action();
        yield return 0;
    }
}
