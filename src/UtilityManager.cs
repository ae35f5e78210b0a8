using UnityEngine;
using System.Collections;

using System;

using System.Collections.Generic;

/// <summary>
/// Utility Manager to create coroutines. 
/// </summary>
public sealed class UtilityManager : MonoBehaviour {
    public float IndependentDeltaTime {
        get;
        private set;
    }

    /// <summary>
    /// Creates delayed coroutine that calls the function.
    /// 
    /// It returns coroutine reference in case it needs to be canceled
    /// </summary>
    /// <param name="delay"></param>
    /// <param name="fn"></param>
    /// <returns></returns>
    public Coroutine SetTimeout(float delay, Action fn) {
        // The coroutine runs on this component, so it stops if this object is disabled or
        // destroyed.
        return StartCoroutine(WaitAndExecute(delay, fn));
    }


    /// <summary>
    /// Creates delayed coroutine that calls the function on a set interval.
    /// 
    /// It returns coroutine reference in case it needs to be canceled
    /// </summary>
    /// <param name="interval"></param>
    /// <param name="fn"></param>
    /// <returns></returns>
    public Coroutine SetInterval(float interval, Action fn) {
        return StartCoroutine(ExecuteAtInterval(interval, fn));
    }

    /// <summary>
    /// Yield return call with WaitForSeconds. Calls the function after given seconds.
    /// </summary>
    /// <param name="delay"></param>
    /// <param name="fn"></param>
    /// <returns></returns>
  
    IEnumerator WaitAndExecute(float delay, Action fn) {
        yield return new WaitForSeconds(delay);
        fn();
    }


    /// <summary>
    /// Yield return call with WaitForSeconds. Calls the function in an interval.
    /// </summary>
    /// <param name="interval"></param>
    /// <param name="fn"></param>
    /// <returns></returns>

    IEnumerator ExecuteAtInterval(float interval, Action fn) {
        // A single WaitForSeconds instance is reused for every iteration to avoid allocating one
        // per call.
        WaitForSeconds wfs = new WaitForSeconds(interval);
        while (true) {
            // fn runs immediately on the first frame, then after every interval, until the
            // coroutine is stopped; an exception in fn ends the loop.
            fn();
            yield return wfs;
        }
    }


    
}
