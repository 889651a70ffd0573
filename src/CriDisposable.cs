/*
 * Abstract IDisposable base that gives every instance a fresh random Guid at construction.
 */
using System;

/**
 * \addtogroup CRIWARE_CPP_DEPENDENCY
 * @{
 */
/**
 * \brief IDisposableインターフェースの実装基底クラス
 */
public abstract class CriDisposable : IDisposable {
	public Guid guid;

	public CriDisposable() {
		guid = Guid.NewGuid();
	}
	public abstract void Dispose();
}
/** @} */
