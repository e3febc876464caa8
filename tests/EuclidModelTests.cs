// Each use of the plug-in, started as the example starts it (Program.CreateModel, then Start and
// frames through SendMessage), on small models written here; then the rules those uses rest on.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using live2d.Euclid.SDKUnity.Native;
using UnityEngine;
using Xunit;

// The engine's clock, main camera and the console are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EuclidModelTests
{
	const string Face = "11111111-1111-1111-1111-111111111111", Eye = "22222222-2222-2222-2222-222222222222";
	const string Textures = "texture " + Face + " face.png\ntexture " + Eye + " eye.png\n";

	/// <summary>
	/// An art mesh: a square of the given size from (x, y); rest is BLEND ORDER OPACITY DRAW DEPTH
	/// THRESHOLD MASKS.
	/// </summary>
	static string Square(string id, string guid, string rest = "1 10 1 1 0 0.5 -", float x = -1, float y = -1, float size = 2)
	{
		return FormattableString.Invariant($"artmesh {id} {guid} {rest}\npositions {x} {y} {x + size} {y} {x + size} {y + size} {x} {y + size}\nuvs 0 0 1 0 1 0.25 0 0.75\nindices 0 1 2 0 2 3\n");
	}

	static GameObject Start(string model, bool thread = false, bool clip = false, Action<EuclidModelConfig> configure = null)
	{
		string folder = Directory.CreateTempSubdirectory().FullName, path = Path.Combine(folder, "model.txt");
		File.WriteAllText(path, model);
		foreach (Match m in Regex.Matches(model, @"^texture \S+ (\S+)$", RegexOptions.Multiline))
			File.WriteAllBytes(Path.Combine(folder, m.Groups[1].Value), new byte[0]);
		GameObject modelObject = Program.CreateModel(path, thread, clip);
		configure?.Invoke(modelObject.GetComponent<EuclidModel>().configure);
		modelObject.SendMessage("Start");
		return modelObject;
	}

	static MeshRenderer Renderer(GameObject model, string name)
	{
		return Enumerable.Range(0, model.transform.childCount).Select(i => model.transform.GetChild(i))
			.Single(t => t.name == name).GetComponent<MeshRenderer>();
	}

	static Mesh MeshOf(GameObject model, string name)
	{
		return Renderer(model, name).GetComponent<MeshFilter>().sharedMesh;
	}

	static string[] MeshObjectNames(GameObject model)
	{
		return Enumerable.Range(0, model.transform.childCount).Select(i => model.transform.GetChild(i))
			.Where(t => t.GetComponent<MeshRenderer>() != null).Select(t => t.name).ToArray();
	}

	static string Captured(Action action, bool errors = false)
	{
		TextWriter original = errors ? Console.Error : Console.Out;
		StringWriter log = new StringWriter();
		if (errors) Console.SetError(log); else Console.SetOut(log);
		try { action(); } finally { if (errors) Console.SetError(original); else Console.SetOut(original); }
		return log.ToString();
	}

	[Fact]
	public void StartMakesOneMeshObjectPerTexturedArtMeshWithItsSharedMaterial()
	{
		GameObject model = null;
		string log = Captured(() => model = Start(Textures + Square("A", Face) + Square("B", Face) + Square("C", Eye, "2 12 1 1 0 0.5 -")
			+ Square("Untextured", "00000000-0000-0000-0000-000000000000")));

		Assert.Contains("Drop ArtMesh \"Untextured\" due to no valid texture.", log);
		Assert.Equal(new[] { "A", "B", "C" }, MeshObjectNames(model));
		Mesh a = MeshOf(model, "A");
		Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, a.triangles);
		Assert.Equal(-0.75f, a.uv[3].y);
		Assert.Equal(new Vector3(1, 1, 0), a.vertices[0]);
		Material materialA = Renderer(model, "A").sharedMaterial, materialC = Renderer(model, "C").sharedMaterial;
		Assert.Same(materialA, Renderer(model, "B").sharedMaterial);
		Assert.Equal("face", materialA.mainTexture.name);
		Assert.Equal("Euclid/Unlit", materialA.shader.name);
		Assert.Equal("eye", materialC.mainTexture.name);
		Assert.Equal(new[] { 1, 10, 5, 10 }, BlendFactors(materialA));
		Assert.Equal(new[] { 1, 1, 0, 1 }, BlendFactors(materialC));
		UnityEngine.Object.DestroyImmediate(model);
	}

	static int[] BlendFactors(Material material)
	{
		return new[] { "_BlendSrcColor", "_BlendDstColor", "_BlendSrcAlpha", "_BlendDstAlpha" }.Select(material.GetInt).ToArray();
	}

	[Fact]
	public void MultiplyHasItsFactorsAndScreenLogsAndFallsBackToNormal()
	{
		GameObject model = null;
		string errors = Captured(() => model = Start(Textures + Square("Multiply", Face, "3 10 1 1 0 0.5 -") + Square("Screen", Eye, "4 10 1 1 0 0.5 -")), true);

		Assert.Equal(new[] { 2, 10, 5, 10 }, BlendFactors(Renderer(model, "Multiply").sharedMaterial));
		Assert.Contains("Unknown blending mode (Screen)", errors);
		Assert.Equal(new[] { 1, 10, 5, 10 }, BlendFactors(Renderer(model, "Screen").sharedMaterial));
		UnityEngine.Object.DestroyImmediate(model);
	}

	[Fact]
	public void DrawSetsVisibilityOpacityDepthMappedPositionsAndOrder()
	{
		GameObject model = Start(Textures + Square("Shown", Face, "1 7 0.5 1 0.5 0.5 -") + Square("Transparent", Face, "1 8 0 1 0 0.5 -")
			+ Square("Hidden", Face, "1 9 1 0 0 0.5 -"));
		Program.RunFrame(model);

		MeshRenderer shown = Renderer(model, "Shown");
		Assert.True(shown.enabled);
		Assert.Equal(7, shown.sortingOrder);
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		shown.GetPropertyBlock(block);
		Assert.Equal(0.5f, block.GetColor("_Color").a);
		// Depth 0.5 maps to 0.5 (bounds 0 to 1); camera 10 away gives a mesh scale of 1 - 0.5 / 10.
		Vector3 corner = MeshOf(model, "Shown").vertices[0];
		Assert.Equal(0.95f, corner.x, 5);
		Assert.Equal(0.5f, corner.z, 5);
		Assert.False(Renderer(model, "Transparent").enabled);
		Assert.False(Renderer(model, "Hidden").enabled);
		UnityEngine.Object.DestroyImmediate(model);
	}

	[Fact]
	public void NegativeDepthIsMirroredSquaredAndDividedByTheMeshScale()
	{
		GameObject model = Start(Textures + Square("Near", Face, "1 7 1 1 -0.5 0.5 -"), configure: c =>
		{
			c.EuclidMeshScale = 2;
			c.DistanceMapping = new EuclidModelConfig.DistanceMap { lowerBound = 0.1f, upperBound = 1.1f, method = EuclidModelConfig.DistanceMap.Method.Square };
		});
		Program.RunFrame(model);

		// -0.5 maps to -(0.1 + 1 * 0.25) = -0.35: z is -0.35 / 2 and the mesh scale 1 + 0.35 / 10.
		Vector3 corner = MeshOf(model, "Near").vertices[0];
		Assert.Equal(-0.175f, corner.z, 5);
		Assert.Equal(1.035f, corner.x, 5);
		Assert.Equal(2f, Renderer(model, "Near").transform.localScale.x);
		UnityEngine.Object.DestroyImmediate(model);
	}

	[Fact]
	public void ClippingGivesTheMaskedPartABaseMaskAndAMaskRendererPerMaskingPart()
	{
		GameObject model = Start(Textures + Square("Skin", Face) + Square("Pupil", Eye, "1 20 1 1 0 0.5 Skin", 0, 0, 1), clip: true);
		Program.RunFrame(model);

		MeshRenderer content = Renderer(model, "Pupil"), baseMask = Renderer(model, "BaseMask:Pupil"), mask = Renderer(model, "Mask:Skin of Pupil");
		Assert.True(content.enabled && baseMask.enabled && mask.enabled);
		Assert.Equal(new[] { 18, 19, 20 }, new[] { baseMask.sortingOrder, mask.sortingOrder, content.sortingOrder });
		Assert.Equal(new[] { "Euclid/Masked", "Euclid/ClippingBase", "Euclid/Mask" }, new[] { content, baseMask, mask }.Select(r => r.sharedMaterial.shader.name));
		Assert.Equal("face", mask.sharedMaterial.mainTexture.name);
		int baseRef = baseMask.sharedMaterial.GetInt("_StencilRef1");
		Assert.Equal(baseRef, mask.sharedMaterial.GetInt("_StencilRef1"));
		Assert.Equal(baseRef + 1, content.sharedMaterial.GetInt("_StencilRef2"));
		Assert.Same(mask.GetComponent<MeshFilter>().sharedMesh, MeshOf(model, "Skin"));
		UnityEngine.Object.DestroyImmediate(model);
	}

	[Fact]
	public void AMaskCountsOnlyWhileItsPartIsVisibleOrUpdateOnlyAndOverlaps()
	{
		GameObject model = Start(Textures + "parameter Show 0 1 1\n" + Square("Far", Face, x: 5, y: 5, size: 1) + Square("Off", Face, "1 10 1 0 0 0.5 -")
			+ Square("Faint", Face, "1 10 0 Show 0 0.5 -") + Square("ByFar", Eye, "1 20 1 1 0 0.5 Far") + Square("ByOff", Eye, "1 20 1 1 0 0.5 Off")
			+ Square("ByFaint", Eye, "1 20 1 1 0 0.5 Faint"), clip: true);
		Program.RunFrame(model);

		foreach (string part in new[] { "Far", "Off" })
		{
			Assert.False(Renderer(model, "Mask:" + part + " of By" + part).enabled);
			Assert.False(Renderer(model, "BaseMask:By" + part).enabled);
			Assert.False(Renderer(model, "By" + part).enabled);
		}
		Assert.False(Renderer(model, "Faint").enabled);
		Assert.True(Renderer(model, "Mask:Faint of ByFaint").enabled);
		Assert.True(Renderer(model, "ByFaint").enabled);

		// Once native stops drawing the transparent part, it no longer masks.
		model.GetComponent<EuclidModel>().SetParameterValue("Show", 0);
		Program.RunFrame(model);
		Assert.False(Renderer(model, "Mask:Faint of ByFaint").enabled);
		Assert.False(Renderer(model, "ByFaint").enabled);
		UnityEngine.Object.DestroyImmediate(model);
	}

	const string Rig = "parameter ParamAngleX -30 30 5\nparameter ParamEyeOpen 0 1 1\nbone Head 1 RootJoint\n";

	[Fact]
	public void ThreadedModelQueuesParameterWritesUntilTheNextFrameAndStillMoves()
	{
		GameObject model = Start(Textures + Rig + Square("A", Face), thread: true);
		EuclidModel euclidModel = model.GetComponent<EuclidModel>();
		Program.RunFrame(model);
		float before = MeshOf(model, "A").vertices[0].y;

		euclidModel.SetParameterValue("ParamAngleX", 100);
		Assert.Equal(100, euclidModel.GetParameterValue("ParamAngleX"));
		Program.RunFrame(model);
		Assert.Equal(30, euclidModel.GetParameterValue("ParamAngleX"));

		Program.RunFrame(model);
		Program.RunFrame(model);
		Assert.NotEqual(before, MeshOf(model, "A").vertices[0].y);
		UnityEngine.Object.DestroyImmediate(model);
	}

	[Fact]
	public void ParametersAreListedWithTheirRangeAndDefaultAndCanBeSet()
	{
		GameObject model = Start(Textures + Rig + Square("A", Face));
		EuclidModel euclidModel = model.GetComponent<EuclidModel>();

		ParameterInfo angle = euclidModel.GetParametersInfo()[0];
		Assert.Equal(2, euclidModel.GetParametersInfo().Length);
		Assert.Equal(("ParamAngleX", -30f, 30f, 5f), (angle.name, angle.minimum, angle.maximum, angle.initial));
		euclidModel.SetParameterValue("ParamAngleX", 12);
		Assert.Equal(12, euclidModel.GetParameterValue("ParamAngleX"));
		UnityEngine.Object.DestroyImmediate(model);
	}

	[Fact]
	public void SampleScriptTurnsTheRootJointAndOnlyAnimationBonesMoveTheMeshes()
	{
		GameObject model = Start(Textures + Rig + Square("A", Face));
		GameObject still = Start(Textures + Rig.Replace("Head 1", "Head 2") + Square("A", Face));
		for (int frame = 0; frame < 4; ++frame)
		{
			Program.RunFrame(model);
			Program.RunFrame(still);
		}

		// Frame 4 draws the bone as SampleScript left it after frame 3: 6 degrees about x.
		Assert.Equal(MathF.Cos(6 * MathF.PI / 180), MeshOf(model, "A").vertices[0].y, 5);
		Assert.Equal(1f, MeshOf(model, "A").vertices[0].x, 5);
		Assert.Equal(1f, MeshOf(still, "A").vertices[0].y, 5);
		UnityEngine.Object.DestroyImmediate(model);
		UnityEngine.Object.DestroyImmediate(still);
	}

	[Fact]
	public void DestroyingTheModelStopsTheWorkerAndReleasesTheNativeModel()
	{
		GameObject model = Start(Textures + Rig + Square("A", Face), thread: true);
		EuclidModel euclidModel = model.GetComponent<EuclidModel>();
		Program.RunFrame(model);
		Program.RunFrame(model);
		Assert.Equal(5, euclidModel.GetParameterValue("ParamAngleX"));

		UnityEngine.Object.DestroyImmediate(model);
		Assert.Equal(0, euclidModel.GetParameterValue("ParamAngleX"));
	}
}
