using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivoZo;
using BrivoZo.DSL;
using BrivoZo.Exec;
using BrivoZo.Liquid;
using Xunit;
using LObject = BrivoZo.Liquid.Object;

namespace Tests
{
    /// <summary>
    /// The runtime core under the running program: objects made by its sandbox's ObjectFactory
    /// under the BASIC interpreter's process, reference counted by the ObjectPool, filed in the
    /// ObjectTrees and swept by the GarbageCollector; the scheduling queues; and the binary
    /// Reader/Writer format through a tileset file saved and loaded again.
    /// </summary>
    [Collection("Program")]
    public class CoreTests
    {
        private readonly ProgramFixture program;

        public CoreTests(ProgramFixture program)
        {
            this.program = program;
        }

        private Sandbox Sandbox => program.Interpreter.Sandbox;
        private ObjectPool Pool => Sandbox.ObjectPool;
        private ObjectFactory Factory => Sandbox.ObjectFactory;

        [Fact]
        public void ObjectIsCollectedWhenItsLastReferenceIsFreed() => program.Run(() =>
        {
            BasicInterpreter owner = program.Interpreter;
            int count = Pool.Count;
            Framebuffer framebuffer = Factory.NewFramebuffer(16, 16, owner.ThisId);
            Ortho ortho = framebuffer.Ortho;
            int id = framebuffer.ThisId, orthoId = ortho.ThisId, perspectiveId = framebuffer.Perspective.ThisId;

            // The framebuffer and what it made belong to the interpreter's process.
            Assert.Same(owner, ortho.Process);
            Assert.Contains(framebuffer, Pool.GetProcessChildren(owner));

            // A copy keeps it alive through one Free; null passes through both.
            Assert.Same(framebuffer, Pool.Copy(framebuffer));
            Assert.Null(Pool.Copy(null));
            Pool.Free(null);
            Pool.Free(framebuffer);
            Sandbox.Sweep();
            Assert.Same(framebuffer, Pool[id]);

            // Marked at zero, but a reference taken again before the sweep keeps it.
            Pool.Free(framebuffer);
            Assert.True(framebuffer.IsMarked);
            Pool.Copy(framebuffer);
            Sandbox.Sweep();
            Assert.Same(framebuffer, Pool[id]);
            Assert.False(framebuffer.IsMarked);

            // Freed for good: the sweep shuts it down, which frees its Ortho and Perspective,
            // and those are collected in the same sweep; the three slots are given back.
            Pool.Free(framebuffer);
            Sandbox.Sweep();
            Assert.Null(framebuffer.GLFramebuffer);
            Assert.Null(Pool[id]);
            Assert.Null(Pool[orthoId]);
            Assert.Null(Pool[perspectiveId]);
            Assert.Equal(count, Pool.Count);
        });

        [Fact]
        public void TreesKeepRenderAndUpdateOrderAndFollowANewParent() => program.Run(() =>
        {
            int owner = program.Interpreter.ThisId;
            Element first = Factory.NewElement(owner), second = Factory.NewElement(owner);
            var elements = new List<LObject> { first, second };
            try
            {
                // Shown children are drawn lowest priority first, equal ones in the order shown.
                HorizontalDivider a = divider(first, 5, elements), b = divider(first, 1, elements), c = divider(first, 5, elements);
                Assert.Equal(new[] { b, a, c }, Sandbox.ObjectTrees.GetRenderChildren(first.ThisId));
                Assert.True(Pool.IsA(a.ThisId, LiquidClass.Element) && !Pool.IsA(a.ThisId, LiquidClass.Process));
                b.Priority = 9;
                Assert.Equal(new[] { a, c, b }, Sandbox.ObjectTrees.GetRenderChildren(first.ThisId));
                a.Hide();
                Assert.Equal(new[] { c, b }, Sandbox.ObjectTrees.GetRenderChildren(first.ThisId));

                // A new parent takes the child along in the trees (c is started, so in both).
                c.Start();
                c.SetParent(second);
                Assert.Same(second, Pool.GetParent(c));
                Assert.Equal(new[] { b }, Sandbox.ObjectTrees.GetRenderChildren(first.ThisId));
                Assert.Equal(new[] { c }, Sandbox.ObjectTrees.GetRenderChildren(second.ThisId));

                // Started entities update in the order started, each before its own children,
                // the walk a process makes (Process.Update).
                Element x = Factory.NewElement(second.ThisId), y = Factory.NewElement(second.ThisId);
                Element xChild = Factory.NewElement(x.ThisId);
                elements.AddRange(new[] { x, y, xChild });
                xChild.Start();
                y.Start();
                x.Start();
                var units = new Queue<Entity>();
                Sandbox.ObjectTrees.GetUpdateUnits(second.ThisId, units);
                Assert.Equal(new Entity[] { c, y, x, xChild }, units);
                y.Stop();
                units.Clear();
                Sandbox.ObjectTrees.GetUpdateUnits(second.ThisId, units);
                Assert.Equal(new Entity[] { c, x, xChild }, units);
            }
            finally
            {
                foreach (LObject obj in elements) Pool.Free(obj);
                Sandbox.Sweep();
            }
            Assert.Empty(Sandbox.ObjectTrees.GetRenderChildren(second.ThisId));
        });

        private HorizontalDivider divider(LObject parent, int priority, List<LObject> made)
        {
            HorizontalDivider divider = Factory.NewHorizontalDivider(10, 2, parent.ThisId);
            made.Add(divider);
            divider.Priority = priority;
            divider.Show();
            return divider;
        }

        [Fact]
        public void QueuesKeepTheirOrder()
        {
            // The scheduler's run queues: first in, first out, and a process leaving is taken
            // out from wherever it is.
            var queue = new LinkedQueue<string>();
            foreach (string s in new[] { "a", "b", "c", "d" }) queue.Enqueue(s);
            Assert.True(queue.Remove("c"));
            Assert.False(queue.Remove("x"));
            Assert.Equal("a", queue.Dequeue());
            queue.Enqueue("e");
            Assert.Equal(new[] { "b", "d", "e" }, queue.ToList());

            // The BASIC timers: the one due first leaves first; timers due together keep the
            // order they were scheduled in.
            var timers = new PriorityQueue<BasicInterpreter.TimerSchedule>();
            foreach (var (id, due) in new[] { (1, 30L), (2, 10L), (3, 20L), (4, 10L) })
            {
                timers.Enqueue(new BasicInterpreter.TimerSchedule { TimerId = id, NextRun = due });
            }
            Assert.Equal(2, timers.Peek().TimerId);
            Assert.Equal(new[] { 2, 4, 3, 1 }, Enumerable.Range(0, 4).Select(i => timers.Dequeue().TimerId));
            Assert.Throws<InvalidOperationException>(() => timers.Dequeue());
        }

        [Fact]
        public void TilesetSavedToAFileLoadsTheSame()
        {
            string path = Path.Combine(program.Run(() => program.Interpreter.CurrentDirectory), $"coretests-{Guid.NewGuid():N}.lts");
            try
            {
                program.Run(() =>
                {
                    int owner = program.Interpreter.ThisId;
                    uint[] pixels = Enumerable.Range(0, 22 * 10).Select(i => 0xFF000000u | (uint)(i * 0x010307)).ToArray();
                    Image image = Factory.NewImage(22, 10, pixels, owner);
                    Tileset saved = Factory.NewTileset(image, 4, 4, 8, 8, 2, 2, owner);
                    saved.SpaceTile = 3;
                    saved.MapCharacter('A', 5);
                    Assert.True(saved.SaveFileAs(path));
                    Tileset loaded = Factory.NewTileset(path, owner);
                    try
                    {
                        Assert.Equal(new[] { 4, 4, 8, 8, 8 }, new[] { loaded.TileWidth, loaded.TileHeight, loaded.PixelWidth, loaded.PixelHeight, loaded.MaxTileCount });
                        Assert.Equal(new[] { 0, 6, 12, 18, 0, 6, 12, 18 }, loaded.X1);
                        Assert.Equal(new[] { 0, 0, 0, 0, 6, 6, 6, 6 }, loaded.Y1);
                        Assert.Equal(3, loaded.SpaceTile);
                        Assert.Equal(5, loaded.LookupChar('A'));
                        Assert.All(Enumerable.Range(0, 8), tile => Assert.True(loaded.IsAvailable(tile)));
                        Assert.Equal(new[] { 22, 10 }, new[] { loaded.Image.Width, loaded.Image.Height });
                        Assert.Equal(pixels, loaded.Image.Data);
                        Assert.Equal(path, loaded.Path);
                    }
                    finally
                    {
                        foreach (LObject obj in new LObject[] { image, saved, loaded }) Pool.Free(obj);
                        Sandbox.Sweep();
                    }
                });
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
