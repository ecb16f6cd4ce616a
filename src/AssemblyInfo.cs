using System.Reflection;
using System.Runtime.InteropServices;

// 有关程序集的常规信息通过下列特性集
// 控制。更改这些特性值可修改
// 与程序集关联的信息。
[assembly: AssemblyTitle("ZENSANIA.Data.NoSQL")]
[assembly: AssemblyDescription("Data Access Architecture for NoSQL")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("The Zenranix")]
[assembly: AssemblyProduct("ZENSANIA.Data.NoSQL")]
[assembly: AssemblyCopyright("版权所有 (C) The Zenranix 2012-2013")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// 将 ComVisible 设置为 false 使此程序集中的类型
// 对 COM 组件不可见。如果需要从 COM 访问此程序集中的类型，
// 则将该类型上的 ComVisible 特性设置为 true。
[assembly: ComVisible(false)]

// 如果此项目向 COM 公开，则下列 GUID 用于类型库的 ID
[assembly: Guid("bcbf888e-1921-49b1-9e21-b946b95f2883")]

// 程序集的版本信息由下面四个值组成: 
//
//      主版本
//      次版本 
//      内部版本号
//      修订号
//
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
