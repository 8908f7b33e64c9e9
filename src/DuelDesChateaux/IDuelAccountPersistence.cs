/*
 * Contract for loading and saving the whole server database, and for disposing the store.
 */
using System;

namespace DuelDesChateaux
{
public interface IDuelAccountPersistence:IDisposable
{
DuelServerDatabase Load();
void Save(DuelServerDatabase database);
}
}
