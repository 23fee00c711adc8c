/*
 * Disposable firmware loader that is driven by LoaderStart and LoaderStop and reports its outcome
 * and progress through events.
 */
using System;
using JetBrains.Annotations;

// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
	public interface IFlashLoader : IDisposable
	{
		event EventHandler<SuccessEventArgs> Success;

		event EventHandler<ErrorEventArgs> Error;

		event EventHandler<ProgressEventArgs> Progress;

		void LoaderStart();

		void LoaderStop();
	}
}
