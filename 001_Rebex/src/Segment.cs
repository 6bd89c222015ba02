using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A read-only view of a range of an array: the array, the offset of the first element and the
/// number of elements. The default value has no array and counts as empty.
/// </summary>
internal struct Segment<T> : IEnumerable<T>
{
    /// <summary>
    /// Shared empty segment over a zero-length array; unlike the default value, its IsNull is
    /// false.
    /// </summary>
    public static readonly Segment<T> Empty = new Segment<T>(new T[0]);

    private readonly T[] _array;
    private readonly int _offset;
    private readonly int _count;

    public Segment(T[] array)
    {
        if (array == null)
            throw new ArgumentNullException("array");

        _array = array;
        _offset = 0;
        _count = array.Length;
    }

    public Segment(T[] array, int offset)
    {
        if (array == null)
            throw new ArgumentNullException("array");
        // offset may equal array.Length, which gives an empty segment at the end of the array.
        if (offset < 0 || offset > array.Length)
            throw new ArgumentOutOfRangeException("offset");

        _array = array;
        _offset = offset;
        _count = array.Length - offset;
    }

    public Segment(T[] array, int offset, int count)
    {
        if (array == null)
            throw new ArgumentNullException("array");
        if (offset < 0 || offset > array.Length)
            throw new ArgumentOutOfRangeException("offset");
        // Compared against array.Length - offset rather than offset + count, so the sum cannot
        // overflow.
        if (count < 0 || count > array.Length - offset)
            throw new ArgumentOutOfRangeException("count");

        _array = array;
        _offset = offset;
        _count = count;
    }

    public T[] Array => _array;

    public int Offset => _offset;

    public int Count => _count;

    public int Length => _count;

    public bool IsEmpty => _count == 0;

    public bool HasData => _count != 0;

    public bool HasItems() => _count != 0;

    /// <summary>The default value, which has no array behind it.</summary>
    public bool IsNull => _array == null;

    public bool IsUninitialized => _array == null;

    /// <summary>A segment always stands in one array.</summary>
    public bool IsSingleSegment => true;

    /// <summary>The contiguous parts of the segment, in order.</summary>
    public IEnumerable<Segment<T>> Segments
    {
        get { yield return this; }
    }

    public T this[int index]
    {
        get
        {
            // The unsigned cast turns a negative index into a huge value, so one comparison
            // rejects both ends.
            if ((uint)index >= (uint)_count)
                throw new ArgumentOutOfRangeException("index");
            return _array[_offset + index];
        }
        set
        {
            if ((uint)index >= (uint)_count)
                throw new ArgumentOutOfRangeException("index");
            _array[_offset + index] = value;
        }
    }

    public Segment<T> Slice(int offset)
    {
        // Offsets are relative to this segment, not the array. Example: a segment at offset 2 with
        // count 5, sliced with Slice(1, 3), covers array elements 3 to 5.
        if (offset < 0 || offset > _count)
            throw new ArgumentOutOfRangeException("offset");
        // The default segment passes the checks only with offset 0. It yields Empty rather than a
        // segment over a null array.
        if (_array == null)
            return Empty;
        return new Segment<T>(_array, _offset + offset, _count - offset);
    }

    public Segment<T> Slice(int offset, int count)
    {
        if (offset < 0 || offset > _count)
            throw new ArgumentOutOfRangeException("offset");
        // Compared as count > _count - offset so that offset + count cannot overflow.
        if (count < 0 || count > _count - offset)
            throw new ArgumentOutOfRangeException("count");
        if (_array == null)
            return Empty;
        return new Segment<T>(_array, _offset + offset, count);
    }

    public Segment<T> Subsegment(int offset) => Slice(offset);

    public Segment<T> Subsegment(int offset, int count) => Slice(offset, count);

    public Segment<T> Skip(int count) => Slice(count);

    public T[] ToArray()
    {
        T[] result = new T[_count];
        // Skipping the copy when the count is zero lets the default segment, whose array is null,
        // return an empty array.
        if (_count > 0)
            System.Array.Copy(_array, _offset, result, 0, _count);
        return result;
    }

    /// <summary>
    /// Returns the array itself when the segment covers all of it, otherwise a copy of the range.
    /// </summary>
    public T[] GetArray()
    {
        // The returned array is the backing array itself, so writes to it change this segment and
        // every segment over it.
        if (_array != null && _offset == 0 && _count == _array.Length)
            return _array;
        return ToArray();
    }

    public Segment<T> Clone() => new Segment<T>(ToArray());

    /// <summary>A segment over a new array holding a copy of this one's elements.</summary>
    public Segment<T> Copy() => Clone();

    /// <summary>The first element, or the default value when the segment is empty.</summary>
    public T FirstItem() => _count == 0 ? default(T) : _array[_offset];

    public bool Any(Func<T, bool> predicate)
    {
        for (int i = 0; i < _count; i++)
        {
            if (predicate(_array[_offset + i]))
                return true;
        }
        return false;
    }

    public TAccumulate Aggregate<TAccumulate>(TAccumulate seed, Func<TAccumulate, T, TAccumulate> func)
    {
        TAccumulate result = seed;
        for (int i = 0; i < _count; i++)
            result = func(result, _array[_offset + i]);
        return result;
    }

    public void CopyTo(Segment<T> target)
    {
        // Only the target's size is checked. A longer target keeps its elements past this
        // segment's count.
        if (target.Count < _count)
            throw new ArgumentException("The target segment is too small.", "target");
        if (_count > 0)
            System.Array.Copy(_array, _offset, target._array, target._offset, _count);
    }

    public void CopyTo(T[] array, int index)
    {
        if (_count > 0)
            System.Array.Copy(_array, _offset, array, index, _count);
    }

    public Segment<T> Append(Segment<T> other)
    {
        // When one side is empty, the other is returned unchanged and keeps sharing its array.
        // Only a real join copies.
        if (other.IsEmpty)
            return this;
        if (IsEmpty)
            return other;
        T[] result = new T[_count + other._count];
        System.Array.Copy(_array, _offset, result, 0, _count);
        System.Array.Copy(other._array, other._offset, result, _count, other._count);
        return new Segment<T>(result);
    }

    public Segment<T> Concat(IEnumerable<T> items)
    {
        // The list copies through the enumerator, so a default segment adds nothing.
        List<T> list = new List<T>(this);
        list.AddRange(items);
        return new Segment<T>(list.ToArray());
    }

    public bool Exists(Predicate<T> match) => IndexOf(match) >= 0;

    public T Find(Predicate<T> match)
    {
        int index = IndexOf(match);
        return index < 0 ? default(T) : _array[_offset + index];
    }

    /// <summary>The single element that matches; more than one match is an error.</summary>
    public T FindSingle(Predicate<T> match)
    {
        T found = default(T);
        bool any = false;
        for (int i = 0; i < _count; i++)
        {
            if (!match(_array[_offset + i]))
                continue;
            // The scan keeps going after the first match so that a second match throws. No match
            // returns the default value.
            if (any)
                throw new InvalidOperationException("More than one element matches.");
            found = _array[_offset + i];
            any = true;
        }
        return found;
    }

    public T GetFirst()
    {
        if (_count == 0)
            throw new InvalidOperationException("The segment is empty.");
        return _array[_offset];
    }

    /// <summary>
    /// Uses the default equality comparer, so a null item matches a null element.
    /// </summary>
    public bool Contains(T item) => IndexOf(x => EqualityComparer<T>.Default.Equals(x, item)) >= 0;

    public void ForEach(Action<T> action)
    {
        for (int i = 0; i < _count; i++)
            action(_array[_offset + i]);
    }

    private int IndexOf(Predicate<T> match)
    {
        for (int i = 0; i < _count; i++)
        {
            if (match(_array[_offset + i]))
                return i;
        }
        return -1;
    }

    public Enumerator2 GetEnumerator() => new Enumerator2(this);

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => new Enumerator2(this);

    IEnumerator IEnumerable.GetEnumerator() => new Enumerator2(this);

    /// <summary>
    /// ArraySegment needs an array here, so the default segment maps to an empty ArraySegment over
    /// a new array.
    /// </summary>
    public ArraySegment<T> ToArraySegment() => _array == null ? new ArraySegment<T>(new T[0]) : new ArraySegment<T>(_array, _offset, _count);

    /// <summary>
    /// A null array converts to the default segment instead of throwing.
    /// </summary>
    public static implicit operator Segment<T>(T[] array) => array == null ? default(Segment<T>) : new Segment<T>(array);

    public static implicit operator ArraySegment<T>(Segment<T> segment) => segment.ToArraySegment();

    /// <summary>Two segments are equal when they stand for the same range of the same array.</summary>
    public static bool operator ==(Segment<T> left, Segment<T> right)
        => left._array == right._array && left._offset == right._offset && left._count == right._count;

    public static bool operator !=(Segment<T> left, Segment<T> right) => !(left == right);

    public override bool Equals(object obj) => obj is Segment<T> && this == (Segment<T>)obj;

    /// <summary>
    /// Matches ==: the same array reference, offset and count always give the same hash. The array
    /// hashes by reference.
    /// </summary>
    public override int GetHashCode() => (_array == null ? 0 : _array.GetHashCode()) ^ _offset ^ (_count << 16);

    /// <summary>
    /// An ArraySegment without an array becomes the default segment. Otherwise the constructor
    /// checks offset and count again.
    /// </summary>
    public static implicit operator Segment<T>(ArraySegment<T> segment) => segment.Array == null ? default(Segment<T>) : new Segment<T>(segment.Array, segment.Offset, segment.Count);

    public struct Enumerator2 : IEnumerator<T>
    {
        private readonly Segment<T> _segment;
        private int _index;

        public Enumerator2(Segment<T> segment)
        {
            _segment = segment;
            // Starts before the first element, so MoveNext must run before Current is read.
            _index = -1;
        }

        public T Current => _segment._array[_segment._offset + _index];

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            // Checked before the increment. Once the end is reached the index stays put, and later
            // calls keep returning false.
            if (_index + 1 >= _segment._count)
                return false;
            _index++;
            return true;
        }

        public void Reset() => _index = -1;

        public void Dispose()
        {
        }
    }
}
