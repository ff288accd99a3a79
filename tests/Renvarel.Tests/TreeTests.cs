/*
 * Walks one tree of four AppOption rows through TreeNodes: moves into, first and after, with one
 * or several source ids, then a soft delete and restore of a branch. After each step it checks
 * SORT_ID renumbering, PARENT_ID, LEVEL_ID and HAS_CHILDS.
 */
using Microsoft.EntityFrameworkCore;
using Renvarel.Common;
using Renvarel.Context;
using Xunit;

namespace Renvarel.Tests;

public partial class CoreDbTests
{
    [Fact]
    public async Task TreeNodesMoveRenumberDeleteAndRestore()
    {
        var (scope, db, _) = core.Scope();
        using var _s = scope;
        var n = Enumerable.Range(1, 4).Select(i => new AppOption { NAME = $"N{i}", VAL_PARAM = "tree", SORT_ID = i, LEVEL_ID = 1 }).ToArray();
        db.AppOptions.AddRange(n);
        db.SaveChanges();
        // Tree() is given this same db, and the asserts read the tracked objects in n directly.
        TreeNodes Tree() => new(db, db.AppOptions.Where(x => x.VAL_PARAM == "tree"));
        Task Move(AppOption source, AppOption target, string where) =>
            Tree().MoveNodeAsync(new TreeNodeEvent { SourceId = source.NODE_ID, TargetId = target.NODE_ID, Where = where });
        string Order() => string.Join(",", db.AppOptions.AsNoTracking().Where(x => x.VAL_PARAM == "tree")
            .OrderBy(x => x.SORT_ID).Select(x => $"{x.NAME}:{x.SORT_ID}"));

        await Move(n[1], n[0], "into");
        // into appends N2 as N1's last child; N2 already followed N1, so the numbering is
        // unchanged.
        Assert.Equal("N1:1,N2:2,N3:3,N4:4", Order());
        Assert.Equal((n[0].NODE_ID, 2), (n[1].PARENT_ID.Value, n[1].LEVEL_ID.Value));
        Assert.True(n[0].HAS_CHILDS);

        await Move(n[3], n[0], "into");
        // N4, now N1's last child, moves up to follow N2, and N3 shifts to 4.
        Assert.Equal("N1:1,N2:2,N4:3,N3:4", Order());

        await Move(n[3], n[0], "first");
        Assert.Equal("N1:1,N4:2,N2:3,N3:4", Order());

        await Tree().MoveNodeAsync(new TreeNodeEvent { SourceIds = $"{n[3].NODE_ID},{n[1].NODE_ID}", TargetId = n[2].NODE_ID, Where = "after" });
        // N4 and N2 follow N3 in the listed order at N3's level, so N2 loses its parent and N1 its
        // only children.
        Assert.Equal("N1:1,N3:2,N4:3,N2:4", Order());
        Assert.Null(n[1].PARENT_ID);
        Assert.False(n[0].HAS_CHILDS);

        // N4 > N2 > N3: the branch under N4 goes and comes back.
        await Move(n[1], n[3], "into");
        await Move(n[2], n[1], "into");
        // GetParents lists the node itself and then each ancestor up to the root.
        Assert.Equal(new[] { n[2].NODE_ID, n[1].NODE_ID, n[3].NODE_ID }, Tree().GetParents(new[] { n[2].NODE_ID }));

        // Deleting N2 also marks its child N3, and N4, left with no live child, loses HAS_CHILDS;
        // IS_DELETED false restores both.
        await Tree().DeleteNodeAsync(new AppOption { NODE_ID = n[1].NODE_ID, PARENT_ID = n[3].NODE_ID, IS_DELETED = true });
        Assert.True(n[1].IS_DELETED && n[2].IS_DELETED);
        Assert.False(n[3].HAS_CHILDS);
        await Tree().DeleteNodeAsync(new AppOption { NODE_ID = n[1].NODE_ID, PARENT_ID = n[3].NODE_ID, IS_DELETED = false });
        Assert.False(n[1].IS_DELETED || n[2].IS_DELETED);
        Assert.True(n[3].HAS_CHILDS);

        // "first" into a leaf: N3 gains its first child.
        await Move(n[0], n[2], "first");
        Assert.True(n[2].HAS_CHILDS);

        // Several ids "first" keep their order.
        await Tree().MoveNodeAsync(new TreeNodeEvent { SourceIds = $"{n[1].NODE_ID},{n[0].NODE_ID}", TargetId = n[3].NODE_ID, Where = "first" });
        // N3 stays N2's child and follows it.
        Assert.Equal("N4:1,N2:2,N3:3,N1:4", Order());
    }
}
