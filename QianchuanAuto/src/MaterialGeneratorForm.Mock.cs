/*
 * Supplies demo products when no real shop data is available. A fixed table becomes
 * MaterialProduct entries in the shared products list, and MakeMockData adds them, selects the
 * first one and labels the view as demo data.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
        private void EnsureMockProducts()
        {
            // Each row holds an id, name, price, CTR and order count, in the column order read
            // below.
            string[,] names = new string[,]
            {
                { "MOCK001", "樱桃手机平替磁吸充电宝", "¥59-69", "52.6%", "157" },
                { "MOCK002", "迷你无线蓝牙耳机", "¥79-99", "38.2%", "92" },
                { "MOCK003", "硅胶手机壳防摔透明防尘套装", "¥29.9-39.9", "44.8%", "118" },
                { "MOCK004", "LED补光美颜台灯充电款", "¥39.9-59", "31.7%", "76" }
            };
            for (int i = 0; i < names.GetLength(0); i++)
            {
                // A row is skipped when a product with its id is already found, so repeated calls
                // add no duplicates.
                if (FindProductByGoodsId(names[i, 0]) != null) continue;
                MaterialProduct product = new MaterialProduct();
                product.Id = names[i, 0];
                product.Name = names[i, 1];
                product.Price = names[i, 2];
                product.Ctr = names[i, 3];
                product.Orders = names[i, 4];
                product.Focus = "点击详情和千川质检查看差异";
                product.Advantages = "据抖店商品详情生成差异化展示";
                product.Evaluation = "素材质量与商品相关性较好，重点关注价格、包装和使用场景。";
                product.Recommendation = "可直接用于肖像视频，建议15秒，先跑1天小额测试。";
                product.Score = 8.4;
                product.Fresh = false;
                product.Cached = false;
                product.RealData = false;
                products.Add(product);
            }
        }

        /// <summary>
        /// Builds one standalone demo product with the first row's id but different text, and does
        /// not add it to products.
        /// </summary>
        private MaterialProduct CreateMockProduct()
        {
            return new MaterialProduct { Id = "MOCK001", Name = "樱桃手机平替磁吸充电宝", Price = "¥59-69", Ctr = "52.6%", Orders = "157", Score = 8.4, Fresh = false, Cached = false, RealData = false, Focus = "同款客户核心卖点会自动在这里汇总", Evaluation = "缺少客户原始数据时会标记，不会把系统文案混进客户展示区。", Recommendation = "先补充商品标题、价格和真实卖点，再查看实际视频建议。" };
        }
        private void MakeMockData()
        {
            EnsureMockProducts();
            SelectFirstProduct();
            // These labels are written after SelectFirstProduct runs, and each one is skipped when
            // it has not been created.
            if (productTitleLabel != null) productTitleLabel.Text = "演示数据，不是客户真实商品";
            if (productMetaLabel != null) productMetaLabel.Text = "主链接、实际视频、千川质检均需要同步真实客户数据";
            ShowMockDataDisclaimer();
        }
    }
}
