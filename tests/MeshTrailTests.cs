using System.Linq;
using System.Reflection;
using Timeline;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

// The engine's stand-in has static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MeshTrailTests
{
    /// <summary>
    /// s_movedCamera is one unit further along z, so switching to it gives the camera a one-unit
    /// move within a step.
    /// </summary>
    static readonly Vector3 s_camera = new Vector3(0, 1, -10);
    static readonly Vector3 s_movedCamera = new Vector3(0, 1, -9);

    static MeshTrailTests()
    {
        MeshTrail.PreloadComputeShader();
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so this undoes any isPlaying = false left by an
    /// earlier test. A deltaTime of 1 makes every step one second long.
    /// </summary>
    public MeshTrailTests()
    {
        Application.isPlaying = true;
        Time.deltaTime = 1;
    }

    /// <summary>
    /// The shared settings are one trail of at most 10 particles, 3 per second, a one-second
    /// duration, and one turbulence slot left at its default value.
    /// </summary>
    static MeshTrail AddTrail(GameObject gameObject)
    {
        var trail = gameObject.AddComponent<MeshTrail>();
        trail.Renderer = gameObject.AddComponent<MeshRenderer>();
        trail.Material = new Material(Shader.Find("Trail/Test"));
        trail.TrailCount = 1;
        trail.MaxParticleCount = 10;
        trail.ParticlesPerSecond = 3;
        trail.Duration = 1;
        trail.SubSampling = 1;
        trail.Turbulences = new MeshTrail.MeshTrailTurbulence[1];
        trail.BoundsExtentsMultiplier = Vector3.one;
        return trail;
    }

    static MeshTrail StaticTrail(Vector3 position)
    {
        var gameObject = new GameObject("Static");
        gameObject.transform.position = position;
        var filter = gameObject.AddComponent<MeshFilter>();
        // Object initializers assign in order, so the vertices are in place before triangles is
        // set; otherwise the indices would be refused.
        filter.sharedMesh = new Mesh { vertices = new[] { Vector3.zero, new Vector3(0, 0, 1), new Vector3(1, 0, 0) }, triangles = new[] { 0, 1, 2 } };
        var trail = AddTrail(gameObject);
        trail.SourceMesh = filter;
        return trail;
    }

    // Triangle 0 faces up, centroid (1, 0, 1), density texel 0, red; triangle 1 faces sideways, centroid (10, 1, 1), density texel 1, black.
    static MeshTrail SkinnedTrail(params Transform[] bones)
    {
        var gameObject = new GameObject("Skinned");
        var skin = gameObject.AddComponent<SkinnedMeshRenderer>();
        Vector2 uv0 = new Vector2(0.25f, 0.5f), uv1 = new Vector2(0.75f, 0.5f);
        Color red = new Color(1, 0, 0), black = new Color(0, 0, 0);
        skin.sharedMesh = new Mesh
        {
            vertices = new[] { Vector3.zero, new Vector3(0, 0, 3), new Vector3(3, 0, 0), new Vector3(10, 0, 0), new Vector3(10, 3, 0), new Vector3(10, 0, 3) },
            triangles = new[] { 0, 1, 2, 3, 4, 5 },
            uv = new[] { uv0, uv0, uv0, uv1, uv1, uv1 },
            colors = new[] { red, red, red, black, black, black },
            boneWeights = new BoneWeight[6],
            bindposes = new[] { Matrix4x4.identity, Matrix4x4.Translate(new Vector3(0, 6, 0)) }
        };
        // With no bones given, both bone slots are the object's own transform at the origin, so
        // each bone matrix is the identity.
        skin.bones = bones.Length > 0 ? bones : new[] { gameObject.transform, gameObject.transform };
        var trail = AddTrail(gameObject);
        trail.SourceSkinnedMesh = skin;
        return trail;
    }

    /// <summary>
    /// Advancing the frame first carries out deferred destroys from the last step, and the fresh
    /// buffer keeps earlier steps' commands out of Find.
    /// </summary>
    static CommandBuffer Step(MeshTrail trail, Vector3 cameraPosition)
    {
        Time.frameCount++;
        var commandBuffer = new CommandBuffer();
        trail.Simulate(commandBuffer, cameraPosition, Time.deltaTime);
        return commandBuffer;
    }

    static object[][] Find(CommandBuffer commandBuffer, string name)
    {
        return commandBuffer.Commands.Where(command => command.Name == name).Select(command => command.Args).ToArray();
    }

    static int Groups(CommandBuffer commandBuffer, string kernel)
    {
        // Gives the X group count of the kernel's one dispatch. It gives 0 when the kernel is not
        // dispatched and throws when it is dispatched twice in the step.
        return Find(commandBuffer, "DispatchCompute").Where(args => ((ComputeShader)args[0]).FindKernel(kernel) == (int)args[1]).Select(args => (int)args[2]).SingleOrDefault();
    }

    static ComputeBuffer Buffer(CommandBuffer commandBuffer, string property)
    {
        // Takes the first SetComputeBufferParam whose name id (arg 2) is the property; arg 3 is
        // the buffer.
        return (ComputeBuffer)Find(commandBuffer, "SetComputeBufferParam").First(args => (int)args[2] == Shader.PropertyToID(property))[3];
    }

    // Position 0..2, LastEmittedParticlePosition 3..5, SkinningMatrixIndex 6, Uv 7..8, WorldPosition 9..11
    static float[] Emitter(CommandBuffer commandBuffer)
    {
        var emitter = new float[13];
        Buffer(commandBuffer, "_MeshTrailEmitters").GetData(emitter);
        return emitter;
    }

    static Mesh RenderMesh(MeshTrail trail)
    {
        // The render filter is taken to be the last MeshFilter, the one added after the source
        // filter built here.
        return trail.gameObject.GetComponents<MeshFilter>().Last().sharedMesh;
    }

    /// <summary>
    /// Turns particle debug drawing on, and leaves it on, so that DebugRender records the instanced
    /// draw whose sixth argument is the property block.
    /// </summary>
    static MaterialPropertyBlock Block(MeshTrail trail)
    {
        trail.DebugDrawParticles = true;
        var commandBuffer = new CommandBuffer();
        trail.DebugRender(commandBuffer);
        return (MaterialPropertyBlock)Find(commandBuffer, "DrawMeshInstancedProcedural")[0][5];
    }

    static Texture2D Texture(MaterialPropertyBlock block, string property)
    {
        return (Texture2D)block.GetTexture(Shader.PropertyToID(property));
    }

    [Fact]
    public void StaticMeshStartsWithPointMeshEmitterTexturesBuffersAndClearPass()
    {
        var trail = StaticTrail(new Vector3(1, 2, 3));
        trail.TrailCount = 2;
        trail.MaxParticleCount = 100;

        var first = Step(trail, s_camera);

        Assert.Equal(MeshTopology.Points, RenderMesh(trail).GetTopology(0));
        // The point indices run 0..199, from TrailCount 2 × MaxParticleCount 100, the same 200 as
        // the particle buffer's count.
        Assert.Equal(Enumerable.Range(0, 200), RenderMesh(trail).GetIndices(0));
        Assert.True(trail.Material.IsKeywordEnabled("_VFX_LOCAL_SPACE"));
        Assert.Equal(200, Buffer(first, "_Particles").count);
        // The first step dispatches all three clear kernels, with four groups for ClearParticles.
        Assert.Equal(new[] { 1, 4, 1 }, new[] { Groups(first, "ClearState"), Groups(first, "ClearParticles"), Groups(first, "ClearVortices") });
        Assert.Equal(4, Groups(first, "UpdateParticles"));
        // By the second step the emitter sits at the object's position (1, 2, 3).
        Assert.Equal(new[] { 1f, 2f, 3f }, Emitter(Step(trail, s_camera))[0..3]);
        Assert.Equal(new Color(1, 1, 1, 1), Texture(Block(trail), "_MeshTrailLifetimeAdditiveVelocityTex").GetPixel(0, 0));
    }

    [Fact]
    public void SkinnedMeshStartsFromPooledBakedMeshWithEmitterAndSkinningMatrices()
    {
        var pooled = new Mesh();
        var handle = pooled;
        // Puts a known mesh into the static pool, so the trail can be seen taking it for its baked
        // mesh and giving it back on destroy.
        LMPoolHelper<Mesh>.ReturnElement(ref handle);
        var bones = new[] { new GameObject("Bone0").transform, new GameObject("Bone1").transform };
        bones[0].position = new Vector3(1, 0, 0);
        bones[1].position = new Vector3(0, 2, 0);
        var trail = SkinnedTrail(bones);
        var skin = trail.GetComponent<SkinnedMeshRenderer>();

        var commandBuffer = Step(trail, s_camera);

        // This is triangle 0's centroid: ((0+0+3)/3, 0, (0+3+0)/3) = (1, 0, 1).
        Assert.Equal(new[] { 1f, 0f, 1f }, Emitter(commandBuffer)[0..3]);
        Assert.False(skin.enabled);
        Assert.False(trail.Material.IsKeywordEnabled("_VFX_LOCAL_SPACE"));
        Assert.Equal("MeshTrail", pooled.name);
        // BakeMesh copies the shared mesh without posing it, so the vertices are equal.
        Assert.Equal(skin.sharedMesh.vertices, pooled.vertices);
        var matrices = (Matrix4x4[])Find(commandBuffer, "SetBufferData").Single()[1];
        // Each matrix is bone transform × bind pose: Translate(1, 0, 0) × identity for bone 0, and
        // Translate(0, 2, 0) × Translate(0, 6, 0) = Translate(0, 8, 0) for bone 1.
        Assert.Equal(new[] { Matrix4x4.Translate(new Vector3(1, 0, 0)), Matrix4x4.Translate(new Vector3(0, 8, 0)) }, matrices);

        trail.Reinitialize();
        Step(trail, s_camera);
        Object.DestroyImmediate(trail);
        // The pool is a stack, so the mesh given back on destroy is the next one out.
        Assert.Same(pooled, LMPoolHelper<Mesh>.GetElement(mesh => { }));
    }

    [Theory]
    [InlineData(true, false, false, 10f)]
    [InlineData(true, true, false, 1f)]
    [InlineData(false, false, true, 10f)]
    public void TriangleWeightsChooseTheEmitterTriangle(bool density, bool inverseDensity, bool vertexColors, float emitterX)
    {
        // uv0 and uv1 land on the centres of texels 0 and 1 (0.25 and 0.75 of a width of 2), so
        // triangle 0 reads 0.1 and triangle 1 reads 1. An emitter x of 10 is triangle 1's
        // centroid, (10+10+10)/3, and an x of 1 is triangle 0's, (0+0+3)/3.
        var trail = SkinnedTrail();
        if (density)
        {
            var texture = new Texture2D(2, 1);
            texture.SetPixel(0, 0, new Color(0.1f, 0, 0));
            texture.SetPixel(1, 0, new Color(1, 0, 0));
            trail.DensityTexture = texture;
        }
        trail.InverseDensityTexture = inverseDensity;
        trail.useVertexColors = vertexColors;

        Assert.Equal(emitterX, Emitter(Step(trail, s_camera))[0]);
    }

    [Fact]
    public void EngineSkinPoseUsesTheBoneOfLargestWeight()
    {
        var trail = SkinnedTrail();
        // boneWeights returns the mesh's own array, so these writes reach the mesh.
        var boneWeights = trail.SourceSkinnedMesh.sharedMesh.boneWeights;
        // Each of vertices 0..2 has its 0.6 weight on bone 1, in slot 1, 2 or 3, and its 0.4
        // weight in another slot, which names bone 0.
        boneWeights[0] = new BoneWeight { weight1 = 0.6f, boneIndex1 = 1, weight0 = 0.4f };
        boneWeights[1] = new BoneWeight { weight2 = 0.6f, boneIndex2 = 1, weight3 = 0.4f };
        boneWeights[2] = new BoneWeight { weight3 = 0.6f, boneIndex3 = 1, weight2 = 0.4f };
        MeshTrail.UseEngineSkinPose = true;
        try
        {
            // Bone 1 is the origin transform times bind pose Translate(0, 6, 0), so triangle 0's
            // centroid (1, 0, 1) lands at (1, 6, 1).
            Assert.Equal(new[] { 1f, 6f, 1f }, Emitter(Step(trail, s_camera))[9..12]);
        }
        finally
        {
            // The flag is static, so it is reset even on failure and later tests keep the default.
            MeshTrail.UseEngineSkinPose = false;
        }
    }

    [Fact]
    public void SimulationEmitsDispatchesAndScalesBounds()
    {
        var trail = StaticTrail(new Vector3(1, 0, 0));
        trail.MaxParticleCount = 1000;
        trail.ParticlesPerSecond = 100;
        trail.BoundsExtentsMultiplier = new Vector3(2, 1, 1);
        trail.CameraVelocityInheritance = 0.5f;
        Step(trail, s_camera);
        Assert.Equal(new Vector3(0.01f, 0.01f, 0.01f), trail.GetMeshTrailBounds().extents);

        trail.transform.position = new Vector3(2, 0, 0);
        var commandBuffer = Step(trail, s_movedCamera);

        Assert.Equal(100, trail.ParticleCount);
        Assert.Equal(new[] { 1, 150, 1, 100 }, Find(commandBuffer, "SetComputeIntParams").Single()[2]);
        Assert.Equal(new[] { 1, 2, 3, 2 }, new[] { "EmitNewParticles", "UpdateParticles", "Step2-UpdateVortexBuffer", "Step3-VerticesUpdate" }.Select(kernel => Groups(commandBuffer, kernel)));
        var cameraDelta = Shader.PropertyToID("Float3Params_CameraInheritedPositionDelta_CameraInheritedPositionDeltaLength");
        Assert.Equal(new Vector4(0, 0, -0.5f, 0.5f), Find(commandBuffer, "SetComputeVectorParam").Single(args => (int)args[1] == cameraDelta)[2]);
        // These are the same 0.01 extents as after the first step, now doubled on x, matching
        // BoundsExtentsMultiplier (2, 1, 1).
        Assert.Equal(new Vector3(0.02f, 0.01f, 0.01f), trail.GetMeshTrailBounds().extents);
    }

    [Fact]
    public void EmissionCountFollowsDistanceAndCameraAndWrapsRoundTheRing()
    {
        var trail = StaticTrail(new Vector3(1, 0, 0));
        Step(trail, s_camera);
        trail.transform.position = new Vector3(3, 0, 0);
        Step(trail, s_movedCamera);
        Assert.Equal(6, trail.ParticleCount);
        trail.transform.position = new Vector3(6, 0, 0);
        Step(trail, s_movedCamera);
        Assert.Equal(1, trail.ParticleCount);

        // isPlaying stays false only for the rest of this test; the constructor restores it for
        // the next one.
        Application.isPlaying = false;
        var editorTrail = StaticTrail(new Vector3(1, 0, 0));
        Step(editorTrail, s_camera);
        Assert.Equal(3, editorTrail.ParticleCount);
    }

    [Fact]
    public void RenderAsQuadsBuildsQuadsCappedAtTheIndexLimit()
    {
        var trail = StaticTrail(Vector3.zero);
        trail.RenderAsQuads = true;
        trail.TrailCount = 100;
        trail.MaxParticleCount = 200;

        Step(trail, s_camera);

        var mesh = RenderMesh(trail);
        // Quads are capped at 10921, well under the 20000 particles of 100 trails × 200, and each
        // quad takes 4 vertices and 6 indices.
        Assert.Equal(10921 * 4, mesh.vertices.Length);
        Assert.Equal(10921 * 6, mesh.triangles.Length);
        // Quad q uses vertices 4q..4q+3 as the triangles (4q, 4q+1, 4q+2) and (4q+1, 4q+3, 4q+2);
        // for q = 1 that gives 4, 5, 6 and 5, 7, 6.
        Assert.Equal(new[] { 4, 5, 6, 5, 7, 6 }, mesh.triangles[6..12]);
    }

    [Fact]
    public void DebugRenderDrawsParticlesAndVorticesInTheEditor()
    {
        Application.isPlaying = false;
        var trail = StaticTrail(new Vector3(1, 0, 0));
        trail.DebugDrawParticles = true;
        trail.DebugDrawVortices = true;
        Step(trail, s_camera);

        var commandBuffer = new CommandBuffer();
        trail.DebugRender(commandBuffer);

        var particles = Find(commandBuffer, "DrawMeshInstancedProcedural").Single();
        var vortices = Find(commandBuffer, "DrawProcedural").Single();
        // The instanced draw's args are mesh 0, material 2 and count 4; the procedural draw's args
        // are material 1 and topology 3.
        Assert.Same(RenderMesh(trail), particles[0]);
        // Shader.Find names each shader by its path, so the shader name shows which material was
        // made.
        Assert.Equal("Hidden/Trail/VFX_Debug", ((Material)particles[2]).shader.name);
        Assert.Equal(trail.ParticleCount, particles[4]);
        Assert.Same(particles[2], vortices[1]);
        Assert.Equal(MeshTopology.Points, vortices[3]);
    }

    [Fact]
    public void ClearReinitializeAndPropertyChangedResetTheTrail()
    {
        var trail = StaticTrail(new Vector3(1, 0, 0));
        Step(trail, s_camera);
        trail.transform.position = new Vector3(3, 0, 0);
        // ClearState is not dispatched on this later step.
        Assert.Equal(0, Groups(Step(trail, s_movedCamera), "ClearState"));
        Assert.Equal(6, trail.ParticleCount);

        trail.Clear();
        Assert.Equal(0, trail.ParticleCount);
        // After Clear, the next step dispatches ClearState once again.
        Assert.Equal(1, Groups(Step(trail, s_movedCamera), "ClearState"));

        var mesh = RenderMesh(trail);
        // In play mode PropertyChanged keeps the render mesh and Reinitialize replaces it. In the
        // editor PropertyChanged replaces it too, and the source mesh stays alive.
        trail.PropertyChanged();
        Step(trail, s_movedCamera);
        Assert.Same(mesh, RenderMesh(trail));
        trail.Reinitialize();
        Step(trail, s_movedCamera);
        Assert.NotSame(mesh, RenderMesh(trail));

        mesh = RenderMesh(trail);
        Application.isPlaying = false;
        trail.PropertyChanged();
        Step(trail, s_movedCamera);
        Assert.NotSame(mesh, RenderMesh(trail));
        Assert.True(trail.SourceMesh.sharedMesh);
    }

    [Fact]
    public void TimelineSamplesReachEnabledTrailsOnly()
    {
        var enabledTrail = StaticTrail(Vector3.zero);
        var disabledTrail = StaticTrail(Vector3.zero);
        // Destroying it sends OnDisable and OnDestroy before any sample is taken.
        Object.DestroyImmediate(disabledTrail);

        TimelineApi.SampleTimeline(2.5f);

        // The private field is read by reflection. The enabled trail got the sampled 2.5, and the
        // destroyed one kept its default 0.
        var timelineDeltaTime = typeof(MeshTrail).GetField("m_timelineDeltaTime", BindingFlags.Instance | BindingFlags.NonPublic);
        Assert.Equal(2.5f, timelineDeltaTime.GetValue(enabledTrail));
        Assert.Equal(0f, timelineDeltaTime.GetValue(disabledTrail));
    }

    [Fact]
    public void DestroyReleasesBuffersAndDestroysCreatedObjects()
    {
        // Editor mode is set so the trail's created objects can be checked as destroyed without
        // advancing a frame.
        Application.isPlaying = false;
        var trail = StaticTrail(Vector3.zero);
        var particles = Buffer(Step(trail, s_camera), "_Particles");
        var mesh = RenderMesh(trail);
        var texture = Texture(Block(trail), "_MeshTrailLifetimeAnimatedParametersTex");
        var gameObject = trail.gameObject;

        Object.DestroyImmediate(trail);

        Assert.False(particles.IsValid());
        Assert.False(mesh);
        Assert.False(texture);
        Assert.Null(gameObject.GetComponent<MeshTrail>());
        // GetElement makes a new mesh when the pool is empty, so this holds unless the source mesh
        // was pooled.
        Assert.NotSame(trail.SourceMesh.sharedMesh, LMPoolHelper<Mesh>.GetElement(element => { }));
    }

    [Fact]
    public void CurvesAreBakedIntoTexturesWithTheirMaximumTime()
    {
        var trail = StaticTrail(Vector3.zero);
        trail.ScaleOverLifetime = AnimationCurve.Linear(0, 0, 1, 2);
        trail.InitialSpeedToOpacity = new AnimationCurve(new Keyframe(0, 0), new Keyframe(2, 4));
        Step(trail, s_camera);

        var block = Block(trail);
        var lifetime = Texture(block, "_MeshTrailLifetimeAnimatedParametersTex");
        var speed = Texture(block, "_MeshTrailInitialSpeedAnimatedParametersTex");
        var distance = Texture(block, "_MeshTrailDistanceAnimatedParametersTex");
        int last = lifetime.width - 1;
        Assert.Equal(TextureWrapMode.Clamp, lifetime.wrapMode);
        // The scale curve, 0 to 2 over the lifetime, sits in r, from 0 at the first texel to 2 at
        // the last; the other channels hold 1, 1 and 0.
        Assert.Equal(new Color(0, 1, 1, 0), lifetime.GetPixel(0, 0));
        Assert.Equal(new Color(2, 1, 1, 0), lifetime.GetPixel(last, 0));
        // The speed curve ends at time 2 with value 4, and that 2 is stored as the block's Max
        // float.
        Assert.Equal(4f, speed.GetPixel(last, 0).r);
        Assert.Equal(2f, block.GetFloat(Shader.PropertyToID("_MeshTrailInitialSpeedAnimatedParametersMax")));
        // No distance curve was set, so both ends hold 1 and the Max is 1.
        Assert.Equal(new[] { 1f, 1f }, new[] { distance.GetPixel(0, 0).r, distance.GetPixel(last, 0).r });
        Assert.Equal(1f, block.GetFloat(Shader.PropertyToID("_MeshTrailDistanceAnimatedParametersMax")));
    }

    [Fact]
    public void DestroyAsapDefersInPlayModeAndDestroysAtOnceInTheEditor()
    {
        var texture = new Texture2D(1, 1);
        var reference = texture;
        // In play mode the reference is cleared at once, but the texture lives until the frame
        // ends.
        MeshTrail.DestroyASAP(ref reference);
        Assert.Null(reference);
        Assert.True(texture);
        // Advancing the frame carries out the deferred destroy.
        Time.frameCount++;
        Assert.False(texture);

        Application.isPlaying = false;
        texture = new Texture2D(1, 1);
        reference = texture;
        // In the editor the texture is destroyed at once.
        MeshTrail.DestroyASAP(ref reference);
        Assert.False(texture);
    }
}
