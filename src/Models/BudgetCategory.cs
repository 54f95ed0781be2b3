using System.Collections.Generic;

namespace ProjectManager.Models;

public sealed class BudgetCategory : ProjectCategory
{
	public Project Project { get; set; }

	public List<PurchaseOrder> PurchaseOrders { get; } = [];
}
