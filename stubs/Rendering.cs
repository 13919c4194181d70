// A plain stand-in of the engine's rendering API and its render-pipeline core package (UnityEngine.Rendering),
// for running the script outside it: a command buffer records its commands in order, as the GPU would receive them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class CommandBuffer
    {
        /// <summary>
        /// Unity's CommandBuffer has no such public list; the tests and the example read the
        /// recorded commands back from it.
        /// </summary>
        public List<(string Name, object[] Args)> Commands { get; } = new List<(string Name, object[] Args)>();

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer)
        {
            Record(nameof(SetComputeBufferParam), computeShader, kernelIndex, nameID, buffer);
        }

        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val)
        {
            Record(nameof(SetComputeIntParam), computeShader, nameID, val);
        }

        public void SetComputeIntParams(ComputeShader computeShader, int nameID, params int[] values)
        {
            Record(nameof(SetComputeIntParams), computeShader, nameID, values.Clone());
        }

        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val)
        {
            Record(nameof(SetComputeVectorParam), computeShader, nameID, val);
        }

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, Texture texture)
        {
            Record(nameof(SetComputeTextureParam), computeShader, kernelIndex, nameID, texture);
        }

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            Record(nameof(DispatchCompute), computeShader, kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);
        }

        public void SetBufferData(ComputeBuffer buffer, Array data)
        {
            Record(nameof(SetBufferData), buffer, data.Clone());
        }

        public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count, MaterialPropertyBlock properties)
        {
            Record(nameof(DrawMeshInstancedProcedural), mesh, submeshIndex, material, shaderPass, count, properties);
        }

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount, MaterialPropertyBlock properties)
        {
            Record(nameof(DrawProcedural), matrix, material, shaderPass, topology, vertexCount, instanceCount, properties);
        }

        void Record(string name, params object[] args)
        {
            Commands.Add((name, args));
        }
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(string shaderPath)
        {
            return new Material(Shader.Find(shaderPath)) { hideFlags = HideFlags.HideAndDontSave };
        }

        public static void SetKeyword(Material material, string keyword, bool state)
        {
            if (state)
            {
                material.EnableKeyword(keyword);
            }
            else
            {
                material.DisableKeyword(keyword);
            }
        }
    }
}
