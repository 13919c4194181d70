// The start: does the engine's part for one trail, in play mode, as a game does.
using System;
using System.Linq;
using Timeline;
using UnityEngine;
using UnityEngine.Rendering;

// Called once before any trail exists, as the tests' static constructor also does.
MeshTrail.PreloadComputeShader();

var gameObject = new GameObject("Trail");
gameObject.transform.position = new Vector3(1, 2, 3);
var sourceMesh = new Mesh();
sourceMesh.SetVertices(new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0) });
sourceMesh.SetUVs(0, new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 0) });
// SetTriangles has to come after SetVertices, because indices beyond the current vertex count are
// refused and the triangle would be dropped.
sourceMesh.SetTriangles(new[] { 0, 1, 2 }, 0);
var meshFilter = gameObject.AddComponent<MeshFilter>();
meshFilter.sharedMesh = sourceMesh;
var renderer = gameObject.AddComponent<MeshRenderer>();

var trail = gameObject.AddComponent<MeshTrail>();
trail.Material = new Material(Shader.Find("Trail/VFX"));
trail.Renderer = renderer;
trail.SourceMesh = meshFilter;
trail.TrailCount = 4;
trail.MaxParticleCount = 64;
trail.ParticlesPerSecond = 20;
trail.Duration = 2;
trail.Width = 0.1f;
trail.SubSampling = 2;
trail.Turbulences = new[] { new MeshTrail.MeshTrailTurbulence { Weight = 1, VortexSize = 0.5f, VortexSpeed = 1, VortexLifetime = 1, VorticesPerSecond = 10 } };
trail.BoundsExtentsMultiplier = new Vector3(1.5f, 1.5f, 1.5f);

// These are the names the dispatches print by. A recorded kernel index is matched to the listed
// name whose FindKernel gives the same index, and a dispatch of any other kernel makes First
// throw.
string[] kernels = { "EmitNewParticles", "UpdateParticles", "Step2-UpdateVortexBuffer", "Step3-VerticesUpdate", "ClearState", "ClearParticles", "ClearVortices" };
var camera = new Vector3(0, 1, -10);
for (int frame = 1; frame <= 12; ++frame)
{
    // Setting the frame count first ends the previous frame, which carries out any Object.Destroy
    // made during it.
    Time.frameCount = frame;
    Time.deltaTime = 1f / 30;
    // The trail moves 0.1 a frame, which is 3 units a second at 1/30 s, and the camera moves half
    // as fast.
    gameObject.transform.position += new Vector3(0.1f, 0, 0);
    camera += new Vector3(0.05f, 0, 0);
    // Every registered callback gets the running time: 1/30 at frame 1, up to 0.4 at frame 12.
    TimelineApi.SampleTimeline(frame * Time.deltaTime);

    // A fresh buffer each frame, so the dispatches listed are this frame's only.
    var commandBuffer = new CommandBuffer();
    trail.Simulate(commandBuffer, camera, Time.deltaTime);
    // Args holds the shader, the kernel index and the X, Y and Z group counts, in that order; only
    // X is printed.
    var dispatches = commandBuffer.Commands.Where(command => command.Name == nameof(CommandBuffer.DispatchCompute))
        .Select(command => $"{kernels.First(kernel => ((ComputeShader)command.Args[0]).FindKernel(kernel) == (int)command.Args[1])} x{command.Args[2]}");
    Console.WriteLine($"frame {frame}: ParticleCount {trail.ParticleCount}, dispatches: {string.Join(", ", dispatches)}");
}

var bounds = trail.GetMeshTrailBounds();
Console.WriteLine($"bounds: center {bounds.center}, extents {bounds.extents}");
// Sends OnDisable and OnDestroy, then removes the component, so the next line prints True.
UnityEngine.Object.DestroyImmediate(trail);
Console.WriteLine($"trail destroyed: {gameObject.GetComponent<MeshTrail>() == null}");
