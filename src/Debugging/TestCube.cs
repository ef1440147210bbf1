/*
 * Spawns a valuable as a test object and turns it into a white cube. Spawn requires the host or
 * singleplayer and a generated level, and takes its template from FindSmallValuable, which caches
 * the result in _prefab. It then spawns through REPOLib 1.5 m ahead of the camera, sets the dollar
 * override and the impact detector flag, and starts Finish. Finish waits five frames before
 * setting the mass, hiding the enabled meshes and adding a cube child sized from their merged
 * bounds. _mesh and _material are created once and shared by every cube spawned afterwards.
 */
using System.Collections;
using UnityEngine;
using REPOLib.Modules;
using UniversalCartHitch.Interaction;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.Debugging;

/// <summary>
/// Spawns a plain white cube for testing how carts react to a valuable: the object is built from
/// the game's smallest valuable, its dollar value is overridden to a large amount and its mass is
/// set small.
///
/// The prefab's own meshes are hidden and replaced by a cube child placed at the centre of their
/// bounds, sized from those bounds and corrected for the parent's scale.
/// </summary>
internal static class TestCube
{
    /// <summary>
    /// Written to dollarValueOverride on the spawned valuable.
    /// </summary>
    private const int Value = 50000;

    /// <summary>
    /// In kilograms; applied by Finish to both the Rigidbody mass and PhysGrabObject.massOriginal.
    /// </summary>
    private const float Mass = 0.25f;

    /// <summary>
    /// Set only by FindSmallValuable, so the first match is reused by every later spawn.
    /// </summary>
    private static PrefabRef _prefab;
    private static Mesh _mesh;
    private static Material _material;

    internal static void Spawn()
    {
        // Items are spawned by the host and then replicated.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Non-hosts get an on-screen notice and nothing is spawned.
            InteractionPrompt.Notify("Only the host can spawn a test cube", 2.5f);
            return;
        }

        Camera camera = Camera.main;
        // Any missing camera, player or unfinished level makes the call a logged no-op.
        if (camera == null || PlayerController.instance == null ||
            LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            UniversalCartHitch.Logger.LogInfo("Test cube: ignored, no level is loaded.");
            return;
        }

        try
        {
            PrefabRef prefabRef = FindSmallValuable();
            if (prefabRef == null)
            {
                UniversalCartHitch.Logger.LogWarning("Test cube: no small valuable was found to build it from.");
                return;
            }

            // About a metre and a half in front of the camera.
            Vector3 position = camera.transform.position + camera.transform.forward * 1.5f;

            // Spawned with identity rotation; Finish later copies the object's own rotation onto
            // the cube.
            GameObject spawned = REPOLib.Modules.Valuables.SpawnValuable(prefabRef, position, Quaternion.identity);
            if (spawned == null)
            {
                UniversalCartHitch.Logger.LogWarning("Test cube: REPOLib did not create the valuable (see its message above).");
                return;
            }

            ValuableObject valuable = spawned.GetComponent<ValuableObject>();
            if (valuable != null)
            {
                // Applied right after spawning; if the component is missing, the value stays the
                // prefab's own.
                valuable.dollarValueOverride = Value;
            }

            PhysGrabObjectImpactDetector detector = spawned.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector != null)
            {
                detector.destroyDisable = true;
            }

            // A static class cannot run coroutines itself, so the plugin instance hosts Finish.
            // The log line below is written before Finish has changed anything.
            UniversalCartHitch.Instance.StartCoroutine(Finish(spawned));
            UniversalCartHitch.Logger.LogInfo(
                $"Test cube: spawned (built from '{prefabRef.PrefabName}', worth ${Value:N0}, {Mass} kg).");
        }
        catch (System.Exception e)
        {
            UniversalCartHitch.Logger.LogError($"Test cube: could not spawn: {e}");
        }
    }

    /// <summary>
    /// The game's smallest valuable, used as the template for the cube.
    /// </summary>
    private static PrefabRef FindSmallValuable()
    {
        // The cached template is returned without searching again.
        if (_prefab != null)
        {
            return _prefab;
        }

        // The first valid candidate, in REPOLib's list order, whose ValuableObject has a
        // volumeType of numeric value 0 or 1 is taken.
        foreach (PrefabRef candidate in REPOLib.Modules.Valuables.AllValuables)
        {
            if (candidate == null || !candidate.IsValid())
            {
                continue;
            }

            GameObject prefab = candidate.Prefab;
            ValuableObject valuable = prefab != null ? prefab.GetComponent<ValuableObject>() : null;
            if (valuable != null && (int)valuable.volumeType <= 1)
            {
                _prefab = candidate;
                return _prefab;
            }
        }

        // A miss is not cached, so the next call searches the list again.
        return null;
    }

    private static IEnumerator Finish(GameObject spawned)
    {
        // Waits a few frames so the game's own setup of the spawned object runs first.
        for (int i = 0; i < 5; i++)
        {
            yield return null;
        }

        // The object may have been destroyed during the wait; Unity's null check ends the
        // coroutine then.
        if (spawned == null)
        {
            yield break;
        }

        Rigidbody rigidbody = spawned.GetComponent<Rigidbody>();
        PhysGrabObject grab = spawned.GetComponent<PhysGrabObject>();

        if (rigidbody != null)
        {
            rigidbody.mass = Mass;
        }

        if (grab != null)
        {
            grab.massOriginal = Mass;
        }

        bool foundMesh = false;
        // Placeholder only: the first enabled renderer replaces it rather than being merged into
        // it, so the object's pivot is not pulled into the bounds.
        Bounds visualBounds = new Bounds(spawned.transform.position, Vector3.zero);
        Shader shader = null;

        foreach (MeshRenderer renderer in spawned.GetComponentsInChildren<MeshRenderer>())
        {
            // Disabled renderers count neither toward the bounds nor toward the shader choice, and
            // they stay as they are.
            if (!renderer.enabled)
            {
                continue;
            }

            if (!foundMesh)
            {
                visualBounds = renderer.bounds;
            }
            else
            {
                visualBounds.Encapsulate(renderer.bounds);
            }

            foundMesh = true;
            // The shader of the first enabled renderer with a material is reused, so the cube
            // renders with the game's own shader.
            if (shader == null && renderer.sharedMaterial != null)
            {
                shader = renderer.sharedMaterial.shader;
            }

            // Each renderer is hidden once its bounds are recorded; the cube stands in for them.
            renderer.enabled = false;
        }

        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }

        // With no enabled mesh, the mass changes still apply but no cube is added.
        if (!foundMesh || shader == null)
        {
            yield break;
        }

        if (_mesh == null)
        {
            _mesh = new MeshBuilder().Box(Vector3.zero, Vector3.one).ToMesh("UCH Test Cube");
        }

        // HideAndDontSave keeps the shared material out of the hierarchy, out of saving and out of
        // unused-asset unloading.
        if (_material == null)
        {
            _material = new Material(shader)
            {
                name = "UCH Test Cube White",
                hideFlags = HideFlags.HideAndDontSave
            };
            // Each property is set only when the chosen shader defines it.
            if (_material.HasProperty("_Color"))
            {
                _material.SetColor("_Color", Color.white);
            }

            if (_material.HasProperty("_Metallic"))
            {
                _material.SetFloat("_Metallic", 0f);
            }

            if (_material.HasProperty("_Glossiness"))
            {
                _material.SetFloat("_Glossiness", 0.2f);
            }

            if (_material.HasProperty("_EmissionColor"))
            {
                _material.SetColor("_EmissionColor", Color.black);
            }
        }

        // The largest side of the bounds, limited to 0.12 to 0.4. For example, 0.05 × 0.3 × 0.2
        // gives 0.3, a 0.6 side gives 0.4, and a 0.05 side gives 0.12.
        float baseSize = Mathf.Clamp(Mathf.Max(visualBounds.size.x, visualBounds.size.y, visualBounds.size.z), 0.12f, 0.4f);
        GameObject cube = new GameObject("UCH Test Cube");
        // Parented without keeping the world position; the world centre and rotation are set
        // explicitly on the next lines.
        cube.transform.SetParent(spawned.transform, false);
        cube.transform.position = visualBounds.center;
        cube.transform.rotation = spawned.transform.rotation;

        // The local scale is divided by the parent's world scale so the cube ends up baseSize in
        // the world. With baseSize 0.3 and a parent scale of 2, the local scale is 0.15. The 0.001
        // floor prevents division by zero.
        Vector3 parentScale = spawned.transform.lossyScale;
        cube.transform.localScale = new Vector3(
            baseSize / Mathf.Max(parentScale.x, 0.001f),
            baseSize / Mathf.Max(parentScale.y, 0.001f),
            baseSize / Mathf.Max(parentScale.z, 0.001f));

        MeshFilter filter = cube.AddComponent<MeshFilter>();
        filter.sharedMesh = _mesh;

        MeshRenderer cubeRenderer = cube.AddComponent<MeshRenderer>();
        cubeRenderer.sharedMaterial = _material;
    }
}
