/*
 * Acquires and releases licence slots through PluginContext.Licensing, keeping each slot handle in
 * a dictionary keyed by Guid so that Free or Dispose can release it later.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.pRRO
{
	public class LicenseControl : IDisposable
	{
		private int lic_id = 21015808; // Уникальный id для сервиса

		private readonly Dictionary<Guid, IDisposable> lic_slots = new Dictionary<Guid, IDisposable>();

		public void Aquire(Guid guid)
		{
			try
			{
				// Assigning through the indexer replaces any handle already stored under the same
				// guid.
				lic_slots[guid] = PluginContext.Licensing.AcquireSlot(lic_id, guid);
				PluginContext.Log.InfoFormat("Aquired slot " + guid + " ");
			}
			catch (Resto.Front.Api.Exceptions.InsufficientLicenseException kex)
			{
				PluginContext.Log.InfoFormat("Aquire slot " + guid + " error " + kex.Message + " ");
				// A failed acquisition is logged and rethrown, and nothing is stored for that
				// guid.
				throw;
			}
		}

		public void Free(Guid guid)
		{
			if (lic_slots.TryGetValue(guid, out IDisposable slot))
			{
				slot.Dispose();
				lic_slots.Remove(guid);
				PluginContext.Log.Info("Slot " + guid + " disconnected");
			}
			else
			{
				PluginContext.Log.Info("Slot " + guid + " wasn`t aquired");
			}
		}

		public void Dispose()
		{
			foreach (IDisposable slot in lic_slots.Values)
			{
				slot.Dispose();
			}
		}

	}
}
