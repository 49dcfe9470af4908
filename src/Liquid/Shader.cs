/*
 * Loads a shader from media files found through the process FileManager, keeping the resolved
 * paths and source text next to the GLShader that Ortho's Put and Stamp accept. The one-argument
 * form loads only a fragment file and leaves the vertex path and code empty. A missing file raises
 * FileNotFound with just the file name and leaves the fields unset. Any exception while reading or
 * loading raises Denied. dispose frees the GL shader, while shutdown only drops the reference.
 */
using System;
using System.IO;
using static BrivoZo.Sprockets.Graphics;
using Path = System.IO.Path;

namespace BrivoZo.Liquid {
  public class Shader: Object {

    #region fields

    protected GLShader glShader;

    protected string vertexPath;
    protected string fragmentPath;

    protected string vertexCode;
    protected string fragmentCode;

    #endregion

    #region properties

    public GLShader GLShader {
      get => glShader;
    }

    public string VertexPath {
      get => vertexPath;
    }

    public string FragmentPath {
      get => fragmentPath;
    }

    public string VertexCode {
      get => vertexCode;
    }

    public string FragmentCode {
      get => fragmentCode;
    }

    #endregion

    public Shader(Exec.Sandbox sandbox, int id): base(sandbox, id) {
    }

    public override string Inspect() {
      return "Shader";
    }

    public void Constructor(string fragmentPath) {
      Constructor();

      // An empty result means the file was not found.
      string filePath = process.FileManager.FindMedia(fragmentPath);

      if (filePath == "") {
        RaiseError(ErrorCode.FileNotFound, Path.GetFileName(fragmentPath));
        return;
      }

      vertexPath = "";
      this.fragmentPath = filePath;
      vertexCode = "";
      try
      {
        fragmentCode = File.ReadAllText(filePath);
        // If loading throws, fragmentCode may already hold the text while glShader stays null.
        glShader = Sprockets.Graphics.Ortho.LoadShader(filePath);
      } catch {
        RaiseError(ErrorCode.Denied);
      }
    }

    public void Constructor(string vertexPath, string fragmentPath) {
      Constructor();

      // The vertex file is resolved first; if it is missing, the fragment file is never looked up.
      string vertFile = process.FileManager.FindMedia(vertexPath);
      if (vertFile == "")
      {
        RaiseError(ErrorCode.FileNotFound, Path.GetFileName(vertexPath));
        return;
      }
      string fragFile = process.FileManager.FindMedia(fragmentPath);
      if (fragFile == "")
      {
        RaiseError(ErrorCode.FileNotFound, Path.GetFileName(fragmentPath));
        return;
      }

      this.vertexPath = vertFile;
      this.fragmentPath = fragFile;
      try
      {
        vertexCode = File.ReadAllText(vertFile);
        fragmentCode = File.ReadAllText(fragFile);
        // Both sources are read before the program is built from the two resolved paths.
        glShader = Sprockets.Graphics.Ortho.LoadShader(vertFile, fragFile);
      } catch {
        RaiseError(ErrorCode.Denied);
      }
    }

    protected override void dispose() {
      // Null-conditional, so a shader whose load failed can still be disposed.
      glShader?.Free();

      base.dispose();
    }

    protected override void shutdown() {
      glShader = null;

      base.shutdown();
    }
  }
}
