using MelreTra.Build;
using System.Numerics;

namespace MelreTra.Rendering.Rhi;

public interface IGraphicsProgram : IGraphicsResource, IDisposable
{
	/// <summary>Make this program current for subsequent draw/dispatch calls on the active command buffer.</summary>
	void Bind();

	void SetMatrix4x4(string name, Matrix4x4 value);
	void SetVector4(string name, Vector4 value);
	void SetFloat(string name, float value);
	void SetInt(string name, int value);

	// Takes the "Name[0]" element name of an array uniform and writes each
	// value to "Name[i]" through SetVector4.
	public void SetVector4Array(string firstElementName, ReadOnlySpan<Vector4> values)
	{
		// The check is ordinal and exact, so "Name[ 0]" or "Name" alone are rejected.
		if (!firstElementName.EndsWith("[0]", StringComparison.Ordinal))
			throw new ArgumentException("Expected an array [0] uniform.", nameof(firstElementName));

		// This strips the three-character "[0]" suffix, e.g. "lights[0]" becomes "lights", written
		// as "lights[0]", "lights[1]"…. An empty span writes nothing.
		var baseName = firstElementName.Substring(0, firstElementName.Length - 3);
		for (var i = 0; i < values.Length; i++)
			SetVector4(baseName + "[" + i.ToString() + "]", values[i]);
	}
}
