using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// ResourcesManager Singleton that object pools GameObjects and Component that are going to be instantiated.
/// It holds a dictionary that maps a GameObject name to stack containing the allocated gameobjects.
/// </summary>
public sealed class ResourcesManager : MonoBehaviour {
    private Stack<GameObject> lastStack;
    private GameObject lastObject;
    private Dictionary<string, Stack<GameObject>> poolDict;

    private void Awake() {
        lastStack = null;
        lastObject = null;
        poolDict = new Dictionary<string, Stack<GameObject>>(32);
    }

    /// <summary>
    /// Returns all components of T type in the scene. This includes not active objects.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public T[] GetAllComponentsOfType<T>() where T : Component {
        List<GameObject> rootAssets = new List<GameObject>(16);
        List<T> components = new List<T>(32);
        rootAssets.AddRange(SceneManager.GetActiveScene().GetRootGameObjects());

        if (Application.isPlaying && gameObject.scene != SceneManager.GetActiveScene()) {
            rootAssets.AddRange(gameObject.scene.GetRootGameObjects());
        }

        for (int i = rootAssets.Count - 1; i >= 0; i--) {
            components.AddRange(rootAssets[i].GetComponentsInChildren<T>(true));
        }

        return components.ToArray();

    }

    /// <summary>
    /// Instantiates or Pops a GameObject from the dictionary. If there is no object left or object doesn't exist, new GameObject is allocated.
    /// </summary>
    /// <param name="original"></param>
    /// <param name="position"></param>
    /// <param name="rotation"></param>
    /// <returns></returns>
    public GameObject Spawn(GameObject original, Vector3 position, Quaternion rotation) {
        // The cached stack and object are only set by AddToPool; Spawn reads them but does not
        // update the field, so the fast path only applies to the last original preallocated.
        Stack<GameObject> objectStack = lastStack;
        GameObject lastObject = this.lastObject;

        //checks whether the current gameobject is the last pooled gameobject
        //if not pull the stack(if any) from the dictionary. If still no object found instantiate new gameobject and store the reference in the dictionary if the name isn't there already.
        if ((original == lastObject && objectStack.Count > 0) || (original != lastObject &&
                poolDict.TryGetValue(original.name, out objectStack) && objectStack.Count > 0)) {
            lastObject = original;
            GameObject result = objectStack.Pop();

            // A reused object is reset to the given position and rotation, and to the original's
            // scale and parent, so it matches a fresh Instantiate of the same original.
            Transform resultTransform = result.transform;
            Transform originalTransform = original.transform;


            resultTransform.position = position;
            resultTransform.rotation = rotation;
            resultTransform.localScale = originalTransform.localScale;
            resultTransform.parent = originalTransform.parent;

            // Activation comes after the transform is set so enable callbacks see the new
            // placement.
            result.SetActive(true);

            return result;
        }

        // The pool is created on a first miss so a later Despawn of this object has a stack to
        // return to; the new instance itself is not pushed.
        if (objectStack == null) {
            objectStack = new Stack<GameObject>();
            poolDict.Add(original.name, objectStack);
        }

        var res = GameObject.Instantiate(original, position, rotation);//This object needs to be destroyed manually

        // Instantiate appends "(Clone)" to the name; restoring it keeps the name equal to the pool
        // key used by Despawn.
        res.name = original.name;


        return res;

    }

    /// <summary>
    /// Spawns or Instantiates Object with default rotation
    /// </summary>
    /// <param name="original"></param>
    /// <param name="position"></param>
    /// <returns></returns>
    public GameObject Spawn(GameObject original, Vector3 position) {
        return Spawn(original, position, Quaternion.identity);
    }

    /// <summary>
    /// Spawns or Instantiates Object with default rotation and position
    /// </summary>
    /// <param name="original"></param>
    /// <returns></returns>
    public GameObject Spawn(GameObject original) {
        return Spawn(original, Vector3.zero, Quaternion.identity);

    }

    /// <summary>
    /// Release a gameobject and push it to the stack.
    /// You can add the time value to delay deactivation.This gives the scripts some time to release references and destroy itself
    /// </summary>
    /// <param name="go"></param>
    /// <param name="time"></param>
    public void Despawn(GameObject go, float time = 0) {
        Stack<GameObject> objStack = lastStack;

        // Pool lookup is by go.name, so an object renamed after spawning lands in a different
        // pool.
        if ((lastObject == null || go.name != lastObject.name) && !poolDict.TryGetValue(go.name, out objStack)) {
            objStack = new Stack<GameObject>();
            poolDict.Add(go.name, objStack);
        }

        if (time == 0) {
            objStack.Push(go);
            go.SetActive(false);
        } else {
            // Any MonoBehaviour on the object hosts the delay coroutine, so the delayed return
            // stops if that object is disabled or destroyed first.
            MonoBehaviour behaviour = go.GetComponent<MonoBehaviour>();

            if (behaviour != null) {
                behaviour.StartCoroutine(LateDeleter(go, objStack, time));
            } else {
                objStack.Push(go);
                go.SetActive(false);
            }
        }

    }

    /// <summary>
    /// The function check the pool dictionary to see whether the object has been pooled. If not do nothing and return.
    /// It checks the stack how many objects in there and resize the stack for the given size.
    /// If the after size is greater than the before size, it pushes onto the stack needed amount of gameobjects.
    /// If the after size is smaller than the before size, it pops and destroy the extra amount of objects.
    /// </summary>
    /// <param name="original"></param>
    /// <param name="size"></param>
    public void ResizePool(GameObject original, int size) {
        Stack<GameObject> objStack;

        // Resizing only applies to pools that already exist; unknown names are ignored.
        if (!poolDict.TryGetValue(original.name, out objStack)) {
            return; //First checks if the pool has been created or not,then resizes preallocated pool.
        }

        //compares desired size with the objStack
        //to see whether preallocate new objects or destroy the overflow
        if (size > objStack.Count) {
            // Example: a pool of 3 resized to 5 preallocates 2 more.
            AddToPool(size - objStack.Count, original); //Preallocates
            return;
        }

        if (size < objStack.Count) {
            GameObject obj;
            // Example: a pool of 5 resized to 2 pops and destroys 3; objects already handed out
            // are not counted or touched.
            for (int i = objStack.Count - size; i > 0; i--) {
                obj = objStack.Pop();
                Destroy(obj);
            }
        }

    }

    /// <summary>
    /// It removes all the objects of the 'go' from the pool. This include pop and destroy every reference to the object.
    /// </summary>
    /// <param name="original"></param>
    public void RemoveFromPool(GameObject original) {
        Stack<GameObject> objStack;

        if (poolDict.TryGetValue(original.name, out objStack)) {

            //Pop the stack until is empty and destroy all the objects.
            while (objStack.Count > 0) {
                GameObject obj = objStack.Pop();
                Destroy(obj);
            }
        }

        // Remove runs even when no pool was found; removing a missing key does nothing.
        poolDict.Remove(original.name);//remove pool reference from the dictionary         
    }

    /// <summary>
    /// It removes all the object from the pool. This include pop and destory every reference to the object
    /// Clear the dictionary after iteration.
    /// </summary>
    public void RemoveAllFromPool() {

        // Only pooled (inactive) objects are destroyed; objects currently spawned remain in the
        // scene.
        foreach (KeyValuePair<string, Stack<GameObject>> kv in poolDict) {
            while (kv.Value.Count > 0) {
                GameObject go = kv.Value.Pop();
                Destroy(go);
            }
        }
        poolDict.Clear(); //clear the dictionary reference
    }

    /// <summary>
    /// Don't destroy on load for all preallocated object in the dictionary
    /// </summary>
    /// <param name="original"></param>
    public void DontDestroyOnLoad(GameObject original) {
       
        Stack<GameObject> objStack;
        
        if (poolDict.TryGetValue(original.name, out objStack)) {
            // Only objects sitting in the pool now are marked; instances currently spawned or
            // added later are not.
            foreach (GameObject obj in objStack) {
                UnityEngine.Object.DontDestroyOnLoad(obj);
            }
        }
    }

    /// <summary>
    /// This is the function that stack pool pattern uses.
    /// This function is very impportant, to allocate, reallocate and delete certain ammount of objects from the stack.
    /// After the function finishes stack reference holds the last pooled stack.
    /// </summary>
    /// <param name="howMany"></param>
    /// <param name="originals"></param>
    public void AddToPool(int howMany, params GameObject[] originals) {

        GameObject go = null;
        GameObject instance = null;

        Stack<GameObject> objStack = null;

        // Each original gets howMany new inactive instances, so the total created is howMany times
        // the number of originals.
        for (int originalIndex = 0; originalIndex < originals.Length; originalIndex++) {
            go = originals[originalIndex];
            //Check if the essential key is already present or not
            if (!poolDict.TryGetValue(go.name, out objStack)) {
                objStack = new Stack<GameObject>();
                poolDict.Add(go.name, objStack);
            }

            for (int i = 0; i < howMany; i++) {
                instance = GameObject.Instantiate(go);
                instance.name = go.name;
                instance.SetActive(false);
                objStack.Push(instance);
            }

        }

        // Only the last original and its stack become the cached pair used by Spawn and Despawn;
        // with no originals both become null.
        lastObject = go;
        lastStack = objStack;
    }

    /// <summary>
    /// This function disables the gameobjects after certain amount of time and pushes it into the pool.
    /// </summary>
    /// <param name="go"></param>
    /// <param name="pool"></param>
    /// <param name="time"></param>
    /// <returns></returns>
    private IEnumerator LateDeleter(GameObject go, Stack<GameObject> pool, float time) {
        yield return new WaitForSeconds(time);
        // The push happens after the wait, so the object stays active and out of the pool until
        // then.
        pool.Push(go);
        go.SetActive(false);
    }

}
