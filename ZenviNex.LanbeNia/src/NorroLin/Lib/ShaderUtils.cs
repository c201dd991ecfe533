/*
 * Loads a compiled effect either from a manifest resource embedded in the executing assembly or
 * from raw bytecode, and wraps it in a shader instance bound to a render context. Resource names
 * are built from a fixed namespace prefix plus the shader name and ".fx". GetShaderByteCode copies
 * an effect's bytecode into a plain array, which the bytecode overload of GetShader can load
 * later.
 */
using System.ComponentModel.Composition;

using FeralTic.DX11;
using FeralTic.DX11.Resources;


using VVVV.PluginInterfaces.V2;
using VVVV.Core.Logging;


namespace NorroLin.Lib
{
	public class ShaderUtils
	{

		/// <summary>
		/// Returns the names of all manifest resources in the executing assembly, each followed by
		/// CRLF, so the exact names that GetShader builds can be checked; with no resources it
		/// returns "".
		/// </summary>
		public static string GetResourcesNames()
		{
			string[] names = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
			string temp = "";
			foreach(string s in names)
			{
				temp += s + "\r\n";
			}
			return temp;
		}
				
		public static DX11ShaderInstance GetShader(DX11RenderContext context, string shaderName)
		{
			
			// For example, shaderName "Blur" gives "ZenviNex.LanbeNia.src.shaders.Blur.fx".
			string source = "ZenviNex.LanbeNia.src.shaders." + shaderName + ".fx";
			DX11Effect effect = DX11Effect.FromResource(System.Reflection.Assembly.GetExecutingAssembly(), source);
			return new DX11ShaderInstance(context, effect);
		}

		public static DX11ShaderInstance GetShader(DX11RenderContext context, byte[] shaderBytecode)
		{
			DX11Effect effect = DX11Effect.FromByteCode(shaderBytecode);
			return new DX11ShaderInstance(context, effect);
		}

		public static byte[] GetShaderByteCode(string shaderName)
		{
			string source = "ZenviNex.LanbeNia.src.shaders." + shaderName + ".fx";
			byte[] bytecode;
			using (DX11Effect effect = DX11Effect.FromResource(System.Reflection.Assembly.GetExecutingAssembly(), source))
			{
				// The bytes are copied while the effect is still alive, because the using block
				// disposes the effect and only the returned array outlives it.
				bytecode = new byte[effect.ByteCode.Data.Length];
				effect.ByteCode.Data.Read(bytecode, 0, bytecode.Length);
			}
			return bytecode;
		}
	}
}
