/*
 * Swaps a target's CurrentModelId for an override model and puts the previous value back on
 * Dispose, so it is meant to wrap the work in a using block.
 */
using System;

namespace QuadeNo.AI;

/// <summary>
/// using スコープ内でドリル/関数のモデルを一時的に上書きし、処理完了後に自動復元する。
/// </summary>
public sealed class ModelOverrideScope : IDisposable
{
    private readonly IModelOverridable _target;
    private readonly string? _originalModelId;
    private bool _disposed;

    public ModelOverrideScope(IModelOverridable target, string? overrideModelId)
    {
        _target = target;
        if (!string.IsNullOrEmpty(overrideModelId))
        {
            _originalModelId = target.CurrentModelId;
            target.CurrentModelId = overrideModelId;
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;

        // Restoring happens only when the constructor captured a non-null original, which requires
        // a non-empty override.
        if (_originalModelId is not null)
        {
            _target.CurrentModelId = _originalModelId;
        }
    }
}
