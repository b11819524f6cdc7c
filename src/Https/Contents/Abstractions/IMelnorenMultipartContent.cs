using Melnoren.Models;

namespace Melnoren.Https.Contents.Abstractions
{
	/**
		Đại diện cho nội dung multipart, mặc định kiểu gửi dữ liệu
	 */
	public interface IMelnorenMultipartContent : IMelnorenContent
	{
		/// <summary>
		/// Every Add returns the multipart content so that calls can be chained.
		/// </summary>
		IMelnorenMultipartContent Add(IMelnorenContent content);
		IMelnorenMultipartContent Add(string name, IMelnorenContent content);
		IMelnorenMultipartContent Add(string name, IMelnorenContent content, string filename);
		IMelnorenMultipartContent Add(MelnorenFile file);
	}
}
