using System;
using System.Collections.Generic;
using System.IO;
using Core.CoreOS.Library;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// A compiled effect file and the parameter values set on it. The values are kept here and
	/// handed to the renderer with the geometry that uses the shader.
	/// </summary>
	public class Shader
	{
		private static WeakRefHandleManager s_apiHandleManager;

		private readonly string m_FilePath;
		private readonly Dictionary<string, object> m_Parameters = new Dictionary<string, object>();

		/// <summary>The effect file's bytes; null when the file could not be read.</summary>
		public byte[] Code { get; private set; }

		public string FilePath { get { return m_FilePath; } }

		public IReadOnlyDictionary<string, object> Parameters { get { return m_Parameters; } }

		public Shader(string _filepath)
		{
			m_FilePath = _filepath;
			Load();
		}

		public static void Initialise()
		{
			s_apiHandleManager = new WeakRefHandleManager("Shader");
		}

		public static void ReleaseGarbageHandles()
		{
			s_apiHandleManager?.ReleaseGarbageHandles();
		}

		/// <summary>
		/// (Re)reads the effect file, relative to the program's folder. A missing file is logged
		/// and leaves the shader without code, so it draws nothing of its own.
		/// </summary>
		public void Load()
		{
			string path = Path.IsPathRooted(m_FilePath) ? m_FilePath : Path.Combine(AppContext.BaseDirectory, m_FilePath);
			try
			{
				Code = File.ReadAllBytes(path);
			}
			catch (Exception ex)
			{
				Code = null;
				Log.WriteLine(eLog.Critical, "Shader: could not load {0}: {1}", m_FilePath, ex.Message);
			}
		}

		public bool HasParameter(string _name)
		{
			return m_Parameters.ContainsKey(_name);
		}

		public void SetFloats(string _name, float[] _values)
		{
			m_Parameters[_name] = (float[])_values.Clone();
		}

		public void SetColour(string _name, Colour _colour)
		{
			m_Parameters[_name] = new[] { _colour.redf, _colour.greenf, _colour.bluef, _colour.alphaf };
		}

		public void SetBool(string _name, bool _value)
		{
			m_Parameters[_name] = _value;
		}

		public void SetTransform(string _name, Matrix4 _matrix)
		{
			m_Parameters[_name] = _matrix.Clone();
		}
	}
}

namespace SolbeTec.Core.Graphics
{
	/// <summary>A matrix stack whose top is the product of everything pushed on it.</summary>
	public class MatrixStack : ICloneable
	{
		private readonly List<Matrix4> m_Stack = new List<Matrix4>();

		public MatrixStack()
		{
			LoadIdentity();
		}

		public int Count { get { return m_Stack.Count; } }

		/// <summary>Pushes _matrix applied before the current top.</summary>
		public void Push(Matrix4 _matrix)
		{
			Matrix4 top = GetTop();
			Matrix4.Mult(ref _matrix, ref top, out Matrix4 combined);
			m_Stack.Add(combined);
		}

		public void Pop()
		{
			m_Stack.RemoveAt(m_Stack.Count - 1);
		}

		public Matrix4 GetTop()
		{
			return m_Stack[m_Stack.Count - 1];
		}

		public Matrix4 Peek()
		{
			return GetTop();
		}

		/// <summary>Back to the identity alone (a push multiplies onto the top, so the stack is never empty).</summary>
		public void Clear()
		{
			LoadIdentity();
		}

		/// <summary>Empties the stack down to one identity matrix.</summary>
		public void LoadIdentity()
		{
			m_Stack.Clear();
			m_Stack.Add(Matrix4.Identity);
		}

		public object Clone()
		{
			MatrixStack copy = new MatrixStack();
			copy.m_Stack.Clear();
			copy.m_Stack.AddRange(m_Stack);
			return copy;
		}
	}
}
