namespace MelreTra.Tests;

public class PoolTests
{
    [Fact]
    public void Object_pool_reuses_released_objects_and_refuses_a_double_release()
    {
        var pool = new ObjectPool<object>(() => new object(), maxSize: 2, maxActive: 2);
        var first = pool.Get();
        pool.Release(first);
        Assert.Same(first, pool.Get());
        pool.Get();
        Assert.False(pool.TryGet(out _));
        Assert.Throws<InvalidOperationException>(() => pool.Get());
        pool.Release(first);
        Assert.Throws<InvalidOperationException>(() => pool.Release(first));
        Assert.Equal(1, pool.Statistics.TotalReused);
    }

    [Fact]
    public void Collection_pools_return_cleared_collections()
    {
        var sets = new HashSetPool<string>(StringComparer.OrdinalIgnoreCase);
        var set = sets.Get();
        set.Add("A");
        Assert.Contains("a", set);
        sets.Release(set);
        Assert.Empty(sets.Get());

        var dictionaries = new DictionaryPool<string, int>();
        var dictionary = dictionaries.Get();
        dictionary["x"] = 1;
        dictionaries.Release(dictionary);
        Assert.Same(dictionary, dictionaries.Get());
        Assert.Empty(dictionary);

        var lists = new ListPool<int>();
        var list = lists.Get();
        list.AddRange([1, 2, 3]);
        lists.Release(list);
        Assert.Empty(lists.Get());
    }
}
