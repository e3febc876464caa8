/*
 * Plays Unity's part for the plug-in, and no more: builds the scene a host would for a model file
 * (the body from the file's bytes, a texture per PNG beside it, a camera in front, the model object
 * with its EuclidModel and SampleScript), sends Start, then Update and LateUpdate for a few frames,
 * and OnDestroy at the end.
 * Usage: MODEL [--thread] [--clip] [NAME=VALUE ...]
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using live2d.Euclid.SDKUnity.Native;
using UnityEngine;

public static class Program
{
	const int Frames = 5;

	public static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.Error.WriteLine("usage: MODEL [--thread] [--clip] [NAME=VALUE ...]");
			return 2;
		}
		GameObject modelObject = CreateModel(args[0], args.Contains("--thread"), args.Contains("--clip"));
		modelObject.SendMessage("Start");
		EuclidModel model = modelObject.GetComponent<EuclidModel>();
		foreach (string pair in args.Skip(1).Where(a => a.Contains('=')))
		{
			string[] nameValue = pair.Split('=');
			model.SetParameterValue(nameValue[0], float.Parse(nameValue[1], CultureInfo.InvariantCulture));
		}

		for (int frame = 1; frame <= Frames; ++frame)
		{
			RunFrame(modelObject);
			Console.WriteLine("frame {0}", frame);
			for (int i = 0; i < modelObject.transform.childCount; ++i)
			{
				GameObject child = modelObject.transform.GetChild(i).gameObject;
				MeshRenderer renderer = child.GetComponent<MeshRenderer>();
				if (renderer == null) continue;
				Material material = renderer.sharedMaterial;
				Console.WriteLine("  {0} enabled={1} order={2} texture={3} vertices={4}", child.name, renderer.enabled,
					renderer.sortingOrder, material != null && material.mainTexture != null ? material.mainTexture.name : "-",
					string.Join(" ", child.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v =>
						string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", v.x, v.y, v.z))));
			}
		}

		Console.WriteLine("parameters");
		foreach (ParameterInfo info in model.GetParametersInfo())
		{
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} minimum={1} maximum={2} default={3} value={4}",
				info.name, info.minimum, info.maximum, info.initial, model.GetParameterValue(info.name)));
		}

		UnityEngine.Object.DestroyImmediate(modelObject);
		return 0;
	}

	/// <summary>
	/// The model object sits at the origin, 10 units in front of the main camera, with the root joint
	/// and root offset under it. Start is not sent yet, so the config can still be changed.
	/// </summary>
	public static GameObject CreateModel(string modelPath, bool useThread, bool clipping)
	{
		string folder = Path.GetDirectoryName(Path.GetFullPath(modelPath));
		EuclidBody body = new EuclidBody
		{
			modelData = File.ReadAllBytes(modelPath),
			textures = Directory.GetFiles(folder, "*.png")
				.Select(f => new Texture2D(1, 1) { name = Path.GetFileNameWithoutExtension(f) }).ToArray(),
			IsClippingEnabled = clipping
		};
		if (Camera.main == null)
		{
			GameObject cameraObject = new GameObject("Main Camera");
			cameraObject.AddComponent<Camera>();
			cameraObject.transform.position = new Vector3(0, 0, -10);
		}

		GameObject modelObject = new GameObject("Model");
		GameObject rootJoint = new GameObject("RootJoint");
		rootJoint.transform.parent = modelObject.transform;
		GameObject rootOffset = new GameObject("RootOffset");
		rootOffset.transform.parent = rootJoint.transform;

		EuclidModel model = modelObject.AddComponent<EuclidModel>();
		model.configure = new EuclidModelConfig
		{
			euclidBody = body,
			UseThread = useThread,
			RootJoint = rootJoint.transform,
			rootOffset = rootOffset.transform,
		};
		modelObject.AddComponent<SampleScript>();
		return modelObject;
	}

	/// <summary>
	/// One frame at 30 frames a second, as the engine runs it.
	/// </summary>
	public static void RunFrame(GameObject modelObject)
	{
		Time.deltaTime = 1 / 30f;
		Time.time += Time.deltaTime;
		modelObject.SendMessage("Update");
		modelObject.SendMessage("LateUpdate");
	}
}
