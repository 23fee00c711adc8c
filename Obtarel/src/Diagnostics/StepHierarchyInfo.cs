/*
 * Keys a profiling step by its dotted path, formed by appending the step name to the parent key's
 * full name, with a hash chained from the parent's hash. Equality, hashing, ordering and ToString
 * all rest on that path.
 */
using System;

namespace Obtarel.Diagnostics {
  public sealed class StepHierarchyInfo : IEquatable<StepHierarchyInfo>, IComparable<StepHierarchyInfo> {
    internal StepHierarchyInfo(string stepName, Profiler.ProfilerStep parentKey) {
      _stepName = stepName;
      int hash = 17;
      if (parentKey != null) {
        _parentKey = parentKey.Key;
        hash = _parentKey._hash;
      }
      // A root step hashes as 17 * 13 plus its name's hash, while a child multiplies its parent's
      // hash by 13 first.
      hash = (hash * 13) + _stepName.GetHashCode();
      _hash = hash;

      if (_parentKey != null) {
        _fullName = _parentKey._fullName + '.' + _stepName;
      } else {
        _fullName = _stepName;
      }
    }

    public bool Equals(StepHierarchyInfo other) {
      if (other == null) {
        return false;
      } else {
        if (ReferenceEquals(this, other)) {
          return true;
        } else {
          // Different hashes prove different paths, but equal hashes may collide, so the full
          // names decide.
          if (_hash != other._hash) {
            return false;
          }
          return _fullName == other._fullName;
        }
      }
    }

    public override bool Equals(Object obj) {
      return Equals(obj as StepHierarchyInfo);
    }

    public override int GetHashCode() {
      return _hash;
    }

    public int CompareTo(StepHierarchyInfo other) {
      // Uses a culture-sensitive comparison of the full paths, and a null other throws.
      return _fullName.CompareTo(other._fullName);
    }

    public override string ToString() {
      return _fullName;
    }

    private readonly StepHierarchyInfo _parentKey = null;
    private readonly string _stepName;
    private readonly int _hash;
    private readonly string _fullName;
  }
}
