namespace MelreTra;

/// <summary>
/// 表示一个运行时用于获取或设置一个属性或变量值的访问器。
/// 这个结构体是内部使用的，不建议在业务代码中使用。
/// </summary>
public readonly record struct RuntimeMemberAccessor(
    Type ValueType,
    Func<object, object?> Getter,
    Action<object, object?>? Setter)
{
    /// <summary>
    /// 值类型。
    /// </summary>
    public Type ValueType
    {
        // A default instance of this struct leaves ValueType and Getter null, even though their
        // types are not marked nullable, so check before calling.
        get;
        init;
    } = ValueType;

    /// <summary>
    /// 提供一个函数获取值的实际访问器。
    /// 第一个参数是类对象 <see cref="object"/>，返回值是值 <see cref="object"/>。
    /// 开箱使用 <see cref="ValueType"/> 见 <see cref="BoxingExtensions"/>。
    /// <code>
    /// object? value = Getter(target);
    /// var valueBoxed = value.BoxOn(typeofValue);
    /// </code>
    /// </summary>
    public Func<object, object?> Getter
    {
        // Record equality compares this delegate by delegate equality, so two accessors built from
        // separate lambdas are unequal even when they read the same member.
        get;
        init;
    } = Getter;

    /// <summary>
    /// 提供一个函数设置值的实际访问器。
    /// 第一个参数是类对象 <see cref="object"/>，第二个参数是值 <see cref="object"/>。
    /// 按需使用 <see cref="ValueType"/> 拆箱 见 <see cref="BoxingExtensions"/>。
    /// <code>
    /// var valueToUnboxed = value.UnboxOn(typeofValue);
    /// Setter(target, valueToUnboxed);
    /// </code>
    /// </summary>
    public Action<object, object?>? Setter
    {
        // Leaving this null makes CanWrite false.
        get;
        init;
    } = Setter;

    /// <summary>
    /// 获取一个值，该值指示此属性或成员是否可写。
    /// 如果 <see cref="Setter"/> 不等于 <see langword="null"/>，则此值为 <see langword="true"/>，否则为 <see langword="false"/>。
    /// </summary>
    public bool CanWrite => Setter is not null;
}
