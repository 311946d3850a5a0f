// Stands in for Unity.Collections' allocator kinds; buffers here are managed arrays.
namespace Unity.Collections;

public enum Allocator
{
    Temp,
}
