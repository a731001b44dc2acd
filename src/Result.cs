/*
 * Two result shapes, one untyped and one generic. IsSucc starts true, so callers only set it to
 * false on failure.
 */
namespace Petal.Framework;

/// <summary>
/// 返回结果，默认成功
/// </summary>
public class Result
{
    public bool IsSucc { get; set; } = true;
    public string Message { get; set; }
    public object Data { get; set; }
}

public class Result<T>
{
    public bool IsSucc { get; set; } = true;
    public string Message { get; set; }
    public T Data { get; set; }
}
