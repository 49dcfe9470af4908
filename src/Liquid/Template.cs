/*
 * A minimal Object subclass whose constructor, Inspect and shutdown follow the usual pattern, each
 * passing to the base.
 */
using System;

using BrivoZo.Exec;

namespace BrivoZo.Liquid {
  public class Template : Object {

    public Template(Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
      return "Template";
    }

    public void Constructor() {
      base.Constructor();
    }

    protected override void shutdown() {
      base.shutdown();
    }
  }
}
